/*
 * Authenticates a GraphQL request from its session cookie and checks the caller's permission
 * level. ValidateAndAuthorize parses the cookie only for an authenticated principal, looks up the
 * named user in the SFSSettings user list, rejects inactive users, and then hands the level
 * comparison to ValidateUserPermission. Missing or expired sessions and inactive users throw a
 * GraphQLException with an Unauthorized code and a reasonCode extension. An insufficient level
 * either throws UnauthorizedAccessException or is reported through the returned haveAccess flag.
 */
using Catalog.Model;
using HotChocolate.Language;
using LanriDor.Security;
using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Schema;
using System.Net;
using User = LanriDor.Settings.User;
using Lo = IxvaTo.Common.Localization.Localization;


namespace LanriDor.Web.Internal.GraphQLProvider
{
    public static class AuthServices
    {
        /// <summary>
        /// Compares the enum values numerically, so a higher value satisfies any lower requirement
        /// and an equal value passes; e.g. a required value of 3 against a Permission.Id of 2
        /// returns (false, 2).
        /// </summary>
        public static (bool haveAccess, UserPermissionType userPermissionType) ValidateUserPermission(UserPermissionType minumumRequiredPermission, User user)
        {
            var userPermissionType = (UserPermissionType)user.CatalogItem.Permission.Id;

            if (minumumRequiredPermission > (UserPermissionType)user.CatalogItem.Permission.Id)
            {
                return (false, userPermissionType);
            }

            return (true, userPermissionType);
        }

        internal static (CookieDetails cookieDetails, User user, UserPermissionType userPermissionType, bool haveAccess) ValidateAndAuthorize(HttpContext context, UserPermissionType minimumRequiredPermission, bool throwUnauthorizedAccessException = true)
        {
            var haveAccess = true;
            // Read the session cookie
            CookieDetails cookieDetails = null;
            if (context.User?.Identity?.IsAuthenticated == true)
            {
                cookieDetails = SecurityHelper.ParseCookie(context);
            }

            // An unauthenticated principal leaves cookieDetails null, so this branch also covers
            // the not-signed-in case and reports LoginRequired.
            if (cookieDetails?.IsExpired ?? true)
            {
                // user must be signed in - session cookie ended
                throw new GraphQLException(ErrorBuilder.New()
                    .SetMessage(Lo.L._("Security_CookieExpire"))
                    .SetCode(HttpStatusCode.Unauthorized.ToString())
                    .SetExtension("reasonCode", AuthorizationStatus.LoginRequired)
                    .Build());
            }


            // If the lookup gives null, ThrowIfNullOrEmpty raises a BadRequest GraphQL error with
            // the cookie-expired text instead of an Unauthorized one.
            User sgUser = SFSSettings.Instance.Users[cookieDetails?.Name].ThrowIfNullOrEmpty(Lo.L._("Security_CookieExpire"));

            if (!sgUser.IsActive)
            {
                throw new GraphQLException(ErrorBuilder.New()
                    .SetMessage(Lo.L._("Security_CookieExpire"))
                    .SetCode(HttpStatusCode.Unauthorized.ToString())
                    .SetExtension("reasonCode", AuthorizationStatus.UserNotActive)
                    .Build());
            }



            var validationResult = ValidateUserPermission(minimumRequiredPermission, sgUser);
            if (!validationResult.haveAccess)
            {
                haveAccess = false;
            }

            // With throwUnauthorizedAccessException false, an under-privileged caller gets the
            // tuple back with haveAccess false and must check it itself.
            if(!validationResult.haveAccess & throwUnauthorizedAccessException)
            {
                throw new UnauthorizedAccessException("User is not authorized to perform this action.");
            }

            return (cookieDetails, sgUser, validationResult.userPermissionType, haveAccess);
        }

    }
}
