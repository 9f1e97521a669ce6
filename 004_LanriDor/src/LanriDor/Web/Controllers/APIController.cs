/*
 * Exposes a JSON HTTP API for sites, groups and users, layer ownership checks, CSV export polling
 * and download, and an XML status document. Each public action hands its HttpContext to a private
 * Do_ method. Those methods reply through WriteResponse, which writes a single JSON envelope;
 * CheckHealth, the hidden Version reply and the CSV download write to the response directly. Every
 * Do_ method except Do_Version first resolves the calling user through SFSSettings and returns at
 * the first failed check, so each request gets a single reply. The create and update methods parse
 * the raw body into a JObject, turn optional fields into nullable values, and pass them to
 * SGHelper.
 */
namespace LanriDor.Web.Controllers
{
    using LanriDor.Settings;
    using LanriDor.Web.Internal.TGProvider;
    using Catalog;
    using Catalog.Model;
    using Catalog.MessagesAPI;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Extensions.Configuration;
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading.Tasks;
    using IxvaTo.Common;
    using IxvaTo.Common.Localization;
    using LanriDor.Web.SGCustomMiddlewares;
    using Newtonsoft.Json.Linq;
    using System.Globalization;

    /// <summary>
    /// Every action sits under api/v1. Apart from the export route values, no action binds
    /// parameters: handlers read the query string or the raw body from HttpContext themselves, so
    /// MVC model validation never rejects a request here.
    /// </summary>
    [Route("api/v1")]
    [ApiController]
    public class APIController : ControllerBase
    {
        /// <summary>
        /// Read in two places: Version checks the ServerConfig:tb key, and Do_FusersStatusData
        /// hands it to each TG it builds.
        /// </summary>
        private IConfiguration _appConfig;


        /// <summary>
        /// ASP.NET Core creates the controller for each request and supplies the application's
        /// configuration through dependency injection.
        /// </summary>
        public APIController(IConfiguration configuration)
        {
            // Because of the explicit cast, construction throws InvalidCastException unless the
            // injected object is a ConfigurationManager; after that it is used only through the
            // IConfiguration interface.
            _appConfig = (ConfigurationManager)configuration; 
        }

        /// <summary>
        /// version
        /// </summary>
        [HttpGet, HttpPost]
        [Route("Version")]
        public async Task Version()
        {
            // The version is hidden only when ServerConfig:tb is exactly the string "1". The
            // comparison is ordinal, so "true", " 1" or a missing key all fall through to
            // Do_Version.
            if (_appConfig["ServerConfig:tb"] == "1")
            {
                HttpContext.Response.StatusCode = (int)HttpStatusCode.NotFound;
                // This branch writes a bare empty JSON object with status 404 instead of the
                // WriteResponse envelope.
                await HttpContext.Response.WriteAsJsonAsync(new { });
                return; 
            }
            await Do_Version(HttpContext);
        }

        /// <summary>
        /// Check if the logged user created the layer with the id that passed
        /// </summary>
        [HttpGet]
        [Route("isuserowneroflayer")]
        public async Task IsUserOwnerOfLayer()
        {
            await Do_IsUserOwnerOfLayer(HttpContext);
        }

        /// <summary>
        /// api/v1/site/get?siteName={SITENAME}
        /// </summary>
        [HttpGet]        
        [Route("site/get")]
        public async Task GetSite()
        {
            await Do_GetSite(HttpContext);
        }

        /// <summary>
        /// api/v1/site/create
        /// Json{:
        ///	siteName: SiteName
        ///	isActive: ?
        ///	expireDate: ?
        ///	desc: ?
        ///	isStorageLimit: ?
        ///	storageLimit: ?
        ///	isSessionsLimit: ?
        ///	sessionsLimit: ?
        ///	isTefPlusAllowed: ?
        ///}
        /// </summary>
        [HttpPost]
        [Route("site/create")]
        public async Task CreateSite()
        {
            // The JSON fields listed above are documentation only. MVC binds nothing here;
            // Do_CreateSite reads and parses the raw body itself and answers 400 when it is not
            // valid JSON.
            await Do_CreateSite(HttpContext);
        }


        /// <summary>
        /// api/v1/site/update
        /// Json{:
        ///	siteName: SiteName
        ///	isActive: ?
        ///	expireDate: ?
        ///	desc: ?
        ///	isStorageLimit: ?
        ///	storageLimit: ?
        ///	isSessionsLimit: ?
        ///	sessionsLimit: ?
        ///}
        /// </summary>
        [HttpPost]
        [Route("site/update")]
        public async Task UpdateSite()
        {
            await Do_UpdateSite(HttpContext);
        }

        /// <summary>
        /// api/v1/group/get?groupName={GROUPNAME}
        /// </summary>
        [HttpGet]
        [Route("group/get")]
        public async Task GetGroup()
        {
            await Do_GetGroup(HttpContext);
        }

        /// <summary>
        /// api/v1/group/create
        /// Json{:
        ///	groupName: GroupName
        ///	desc: ?
        ///	defaultUploadsDataSource:   ?
        ///	expireDate: ?
        ///	isActive: ?
        ///	isStorageLimit: ?
        ///	storageLimit: ?
        ///	isSessionsLimit: ?
        ///	sessionsLimit: ?
        ///}
        /// </summary>
        [HttpPost]
        [Route("group/create")]
        public async Task CreateGroup()
        {
            await Do_CreateGroup(HttpContext);
        }

        /// <summary>
        /// api/v1/group/update
        /// Json{:
        ///	groupName: GroupName
        ///	desc: ?
        ///	defaultUploadsDataSource: ?
        ///	expireDate: ?
        ///	isActive: ?
        ///	isStorageLimit: ?
        ///	storageLimit: ?
        ///	isSessionsLimit: ?
        ///	sessionsLimit: ?
        ///}
        /// </summary>
        [HttpPost]
        [Route("group/update")]
        public async Task UpdateGroup()
        {
            await Do_UpdateGroup(HttpContext);
        }

        /// <summary>
        /// api/v1/user/get?username={USERNAME}
        /// </summary>
        [HttpGet]
        [Route("user/get")]
        public async Task GetUser()
        {
            await Do_GetUser(HttpContext);
        }

        /// <summary>
        /// api/v1/user/create
        /// Json{:
        ///	groupName: ?
        ///	username: Username
        ///	string1:  ?
        ///	string2: ?
        ///	expireDate: ?
        ///	displayName: ?
        ///	newPassword: ?
        ///	createAccessToken: ?
        ///	isActive: ?
        ///	allowNotifications: ?
        ///	isStorageLimit: ?
        ///	storageLimit: ?
        ///	isSessionsLimit: ?
        ///	sessionsLimit: ?
        ///	allowNotifications: ?
        ///	passwordChangeRequired: ?
        ///	sgCloudUser: ?
        ///	createAccessToken: ? 
        ///}
        /// </summary>
        [HttpPost]
        [Route("user/create")]
        public async Task CreateUser()
        {
            await Do_CreateUser(HttpContext);
        }

        /// <summary>
        /// api/v1/user/update
        /// Json{:
        ///	groupName: ?
        ///	username: Username
        ///	string1: ?
        ///	string2: ?
        ///	expireDate: ? 
        ///	displayName: ?
        ///	newPassword: ?
        ///	createAccessToken: ?
        ///	isActive: ?
        ///	allowNotifications: ?
        ///	isStorageLimit: ?
        ///	storageLimit: ?
        ///	isSessionsLimit: ?
        ///	sessionsLimit: ?
        ///	allowNotifications: ?
        ///	passwordChangeRequired: ?
        ///	sgCloudUser: ?
        ///	createAccessToken: ?
        ///}
        /// </summary>
        [HttpPost]
        [Route("user/update")]
        public async Task UpdateUser()
        {
            await Do_UpdateUser(HttpContext);
        }


        /// <summary>
        /// api/v1/export/{reports|systemoperations}/{status|download}/{exportId}
        /// </summary>
        [HttpGet]
        [Route("export/{typeName}/{actionName}/{exportId}")]
        public async Task Export(string typeName, string actionName, string exportId)
        {
            // The three route segments arrive exactly as typed, in any casing. Do_Export trims and
            // lowercases them for its checks, but reuses the original strings in file names, URLs
            // and error text.
            await Do_Export(HttpContext, typeName, actionName, exportId);
        }

        #region _FUSERS_STATUS_DATA_
        /// <summary>
        /// api/v1/fusersstatusdata
        /// </summary>
        [HttpGet]
        [Route("fusersstatusdata")]
        public async Task FusersStatusData()
        {
            await Do_FusersStatusData(HttpContext);
        }
        #endregion //_FUSERS_STATUS_DATA_

        #region _WRITE_RESPONSE_
        /// <summary>
        /// WriteResponse 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="statusCode"></param>
        /// <param name="data"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private async Task WriteResponse(HttpContext context, HttpStatusCode statusCode, object data, string errorMessage)
        {            
            // Set the status before WriteAsJsonAsync starts the body, because the status line and
            // headers go out once the body begins.
            context.Response.StatusCode = (int)statusCode;

            // Every response uses one envelope. status is "success" only for 200 and "failed" for
            // any other code, and data and errorMessage sit beside it.
            var resBody = new
            {
                status = (statusCode == HttpStatusCode.OK ? SGResultType.Success.ToString().ToLower() : SGResultType.Failed.ToString().ToLower()),
                data = data,
                errorMessage = errorMessage
            };
            context.Response.ContentType = "application/json";
            // data is serialized as whatever object the caller passes: an anonymous object, an
            // SGHelper result, a bool or an XML string. Every success path passes an empty
            // errorMessage.
            await context.Response.WriteAsJsonAsync(resBody);

        }
        #endregion //_WRITE_RESPONSE_
        #region _CHECK_HEALTH_
        /// <summary>
        /// api/v1/CheckHealth
        /// </summary>
        [HttpGet]
        [Route("CheckHealth")]
        public async Task CheckHealth()
        {
            // Needs no user and no site, and always replies with the default 200. The body mirrors
            // the envelope's status and data but has no errorMessage field.
            var resBody = new
            {
                status = SGResultType.Success.ToString().ToLower(),
                data = "Healthy"
            };
            HttpContext.Response.ContentType = "application/json";
            await HttpContext.Response.WriteAsJsonAsync(resBody);
        }

        #endregion //_CHECK_HEALTH_

        #region _VERSION_
        private async Task Do_Version(HttpContext context)
        {
            // Any caller reaches this when the tb switch is off, signed in or not, and gets the
            // version from the SFSSettings singleton as data.
            await WriteResponse(context, HttpStatusCode.OK, SFSSettings.Instance.Version, "");
        }
        #endregion //_VERSION_

        #region _IS_USER_OWNER_OF_LAYER_
        /// <summary>
        /// Answers with a bool in data: whether the signed-in user owns the layer named by the
        /// layer query value in the request's current site.
        /// </summary>
        private async Task Do_IsUserOwnerOfLayer(HttpContext context)
        {
            // GetSGUser yields null when the request has no signed-in user, and this API answers
            // that with 400 rather than 401. Every handler below opens with the same guard.
            User sgUser = SFSSettings.Instance.GetSGUser(context);
            if (sgUser == null)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, "", Localization.L._("API_NoUserIsAuthenticated"));
                return;
            }

            // ToString on an absent query key yields an empty string, so a missing value and an
            // empty value are both refused here.
            string layerId = context.Request.Query["layer"].ToString();
            if (string.IsNullOrEmpty(layerId))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, "", Localization.L._("API_LayerIdParameterIsMissing"));
                return;
            }

            var curSite = SFSSettings.Instance.GetCurrentServerSite(context);
            var curLayer = SFSSettings.Instance.GetLayer(curSite, layerId); 
            // A missing layer gives 200 with false rather than an error, so an unknown id looks
            // the same as a layer owned by someone else. Ownership compares the layer's owner id
            // with the caller's catalog item id.
            await WriteResponse(context, HttpStatusCode.OK,  curLayer != null && curLayer.CatalogItem.ItemUser.Id == sgUser.CatalogItem.Id, "");
            return;
        }
        #endregion //_IS_USER_OWNER_OF_LAYER_

        #region _SITES_
        /// <summary>
        /// Returns one site's details to an active SuperAdmin. Checks run in this order: signed-in
        /// caller, siteName present, site item on the request, caller active, caller SuperAdmin,
        /// site exists. The first failure is the only reply.
        /// </summary>
        private async Task Do_GetSite(HttpContext context)
        {
            User sgUser = SFSSettings.Instance.GetSGUser(context);
            if (sgUser == null)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, "", Localization.L._("API_NoUserIsAuthenticated"));
                return;
            }

            // The cast to string joins repeated keys with commas, so siteName=a&siteName=b looks
            // up a site named "a,b".
            string siteName = (string)context.Request.Query["siteName"];
            if (string.IsNullOrEmpty(siteName))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("SiteEdit_NameIsRequired"));
                return;
            }

            // The request must carry a non-empty "site" entry in HttpContext.Items, placed there
            // earlier in the pipeline. Without it every handler that has this check answers
            // API_InvalidRequest.
            if (string.IsNullOrEmpty(context?.Items["site"]?.ToString()))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_InvalidRequest"));
                return;
            }

            if (!sgUser.IsActive)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_User_NotActive"));
                return;
            }

            // Only a SuperAdmin may read a site. Unlike the group and user handlers there is no
            // site-admin branch, so a SiteAdmin is refused even for its own site.
            if (sgUser.CatalogItem.Permission.GetPermissionType() != UserPermissionType.SuperAdmin) // cannot fetch site if not super
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_SiteAdmin_CannotFetchSiteWithoutSuperAdmin"));
                return;
            }

            // The site is found by the requested name, not taken from the request's current site
            // as the group and user handlers do.
            ServerSite site = SFSSettings.Instance.GetServerSite(siteName);
            if (site == null)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("Settings_KeySiteNotFound"));
                return;
            }

            var helper = new SGHelper(context);
            // SGHelper is built on this request's context and turns the site's catalog item into
            // the object returned as data.
            var siteData = helper.GetSiteObject(site.CatalogItem);
            await WriteResponse(context, HttpStatusCode.OK, siteData, "");
        }


        /// <summary>
        /// Creates a site from a JSON body. It validates the name, refuses duplicates and converts
        /// the flags and limits. Only then does it check that the caller is an active SuperAdmin
        /// before calling AddUpdateSite.
        /// </summary>
        private async Task Do_CreateSite(HttpContext context)
        {
            User sgUser = SFSSettings.Instance.GetSGUser(context);
            if (sgUser == null)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, "", Localization.L._("API_NoUserIsAuthenticated"));
                return;
            }

            // The raw body is read as a string and parsed into a JObject. A body that fails
            // TryParseJSON stops here with API_InvalidJsonBodyRequest, before any field is read.
            string requestInput = await Methods.GetRequestInputString(context);
            JObject json = null;
            if (!Methods.TryParseJSON(requestInput, ref json))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_InvalidJsonBodyRequest"));
                return;
            }             

            SGHelper helper = new SGHelper(context);

            // The ?. operator makes a missing key give null instead of throwing. A present key is
            // turned into text, so a JSON number 5 arrives as "5".
            string siteName = json["siteName"]?.ToString();
            string sExpireDate = json["expireDate"]?.ToString();
            string description = json["desc"]?.ToString();
            
            if (string.IsNullOrEmpty(siteName))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("SiteEdit_NameIsRequired"));
                return;
            }

            if (string.IsNullOrEmpty(context?.Items["site"]?.ToString()))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_InvalidRequest"));
                return;
            }

            // A site that already exists under this name stops creation. This keeps create from
            // overwriting, even though the update handler calls the same AddUpdateSite.
            ServerSite site = SFSSettings.Instance.GetServerSite(siteName);
            if (site != null)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("SiteEdit_NameAlreadyExists"));
                return;
            }


            // Tri-state flag parse: a missing key gives null, and a present one is true only when
            // its text lowercases to "true". JSON true (text "True") and "TRUE" give true, while
            // "1", "yes" or "" give false.
            bool? isActive = json["isActive"]?.ToString() == null ? default(bool?) : (json["isActive"]?.ToString() ?? "false").ToLower() == "true";
            DateTime expireDate;
            // expireDate must be two-digit day, two-digit month and four-digit year separated by
            // "/". With a null provider the current culture applies, so "/" matches that culture's
            // date separator. The parsed value has Kind Unspecified, and ToUniversalTime treats it
            // as server-local: on a server at UTC+2, midnight of the given day becomes 22:00 of
            // the day before.
            if (sExpireDate != null && DateTime.TryParseExact(sExpireDate.Trim(), "dd/MM/yyyy", null, DateTimeStyles.None, out expireDate))
            {
                expireDate = expireDate.ToUniversalTime();
            }
            else
            {
                // On create, a missing date and an unparsable date both become DateTime.MinValue
                // and never cause a 400. The update handlers keep a missing date as null instead.
                expireDate = DateTime.MinValue;
            }
            bool? isStorageLimit = json["isStorageLimit"]?.ToString() == null ? default(bool?) : (json["isStorageLimit"]?.ToString() ?? "false").ToLower() == "true";
            string sStorageLimit = json["storageLimit"]?.ToString();
            long? storageLimit = null;
            // The limit is read only when isStorageLimit is present, whatever its value.
            // {"isStorageLimit": false, "storageLimit": "5"} still sets storageLimit to 5120,
            // while an absent isStorageLimit ignores storageLimit and leaves it null.
            if (isStorageLimit.HasValue && sStorageLimit != null)
            {
                // Cast storage limit from mb to kb

                if (long.TryParse(sStorageLimit.Trim(), out long longValue) && longValue >= 0)
                {
                    // Example: "20" becomes 20 * 1024 = 20480. "-1", "1.5" and "abc" fail the
                    // check above and end the request with 400.
                    storageLimit = longValue * 1024;
                }
                else
                {
                    await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("GroupEdit_StorageLimitValidator"));
                    return;
                }
            }

            bool? isSessionsLimit = json["isSessionsLimit"]?.ToString() == null ? default(bool?) : (json["isSessionsLimit"]?.ToString() ?? "false").ToLower() == "true";
            string sessionsLimit = json["sessionsLimit"]?.ToString();
            long? sessionLimit = null;
            if (isSessionsLimit.HasValue && sessionsLimit != null)
            {
                // Validation parses with the current culture and the stored value is then parsed
                // again with the invariant culture. For plain digits both give the same number, so
                // "10" becomes 10 and "-3" is refused. No unit conversion applies, unlike storage.
                if (long.TryParse(sessionsLimit.Trim(), out long longValue) && longValue >= 0)
                {
                    sessionLimit = long.Parse(sessionsLimit.Trim(), CultureInfo.InvariantCulture);
                }
                else
                {
                    await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("GroupEdit_LimitSessionsValid"));
                    return;
                }
            }



            // Only site creation reads isTefPlusAllowed; the site update handler passes null in
            // its place.
            bool? isTefPlusAllowed = json["isTefPlusAllowed"]?.ToString() == null ? default(bool?) : (json["isTefPlusAllowed"]?.ToString() ?? "false").ToLower() == "true";             

            // The caller's active flag and rights are checked only after the body is fully
            // validated. A caller without rights can therefore still receive validation, duplicate
            // or not-found errors first.
            if (!sgUser.IsActive)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_User_NotActive"));
                return;
            }

            // Site creation is for SuperAdmins only, with no site-admin exception. A refusal is a
            // 400 carrying API_Permission_Error, not a 403.
            if (sgUser.CatalogItem.Permission.GetPermissionType() != UserPermissionType.SuperAdmin) // cannot post site update if not super
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_Permission_Error"));                
                return;
            }

            try
            {
                // The site update handler calls the same method. Both handlers pass null as the
                // fifth and last arguments, and the returned details go back as data.
                SG.SiteDetails s = helper.AddUpdateSite(siteName, expireDate, isActive, description, null,
                                                        isStorageLimit, storageLimit,
                                                        isSessionsLimit, sessionLimit,
                                                        isTefPlusAllowed, null);               

                await WriteResponse(context, HttpStatusCode.OK, s, "");
            }
            catch (Exception exp)
            {
                // Any exception from the helper is logged through MessagesAPI as an AddSite
                // web-client error tied to the caller's site and catalog item. The client gets
                // only the localized message with 400, never the exception text.
                MessagesAPI.Instance.AddMessage(MessageLevel.Error, Localization.L._("API_Site_CreateError"), Logger.ParseException(exp), OperationTypeEnum.WebClient, OperationEnum.AddSite, sgUser.CatalogItem.Site, sgUser.CatalogItem, null);
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_Site_CreateError"));
            }
        }

        /// <summary>
        /// Updates an existing site in the same way as Do_CreateSite, except that the site must
        /// already exist, a missing date stays null, and isTefPlusAllowed is not read.
        /// </summary>
        private async Task Do_UpdateSite(HttpContext context)
        {
            User sgUser = SFSSettings.Instance.GetSGUser(context);
            if (sgUser == null)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, "", Localization.L._("API_NoUserIsAuthenticated"));
                return;
            }

            string requestInput = await Methods.GetRequestInputString(context);
            JObject json = null;
            if (!Methods.TryParseJSON(requestInput, ref json))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_InvalidJsonBodyRequest"));
                return;
            }

            SGHelper helper = new SGHelper(context);

            string siteName = json["siteName"]?.ToString();
            string sExpireDate = json["expireDate"]?.ToString();
            string description = json["desc"]?.ToString();

            if (string.IsNullOrEmpty(siteName))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("SiteEdit_NameIsRequired"));
                return;
            }

            if (string.IsNullOrEmpty(context?.Items["site"]?.ToString()))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_InvalidRequest"));
                return;
            }

            // Update needs the site to exist already, the reverse of the duplicate check in
            // create.
            ServerSite site = SFSSettings.Instance.GetServerSite(siteName);
            if (site == null)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("Settings_KeySiteNotFound"));
                return;
            }

            bool? isActive = json["isActive"]?.ToString() == null ? default(bool?) : (json["isActive"]?.ToString() ?? "false").ToLower() == "true";
            DateTime? expireDate = null;
            // A missing expireDate stays null and reaches AddUpdateSite that way. A present but
            // unparsable string still becomes DateTime.MinValue rather than an error.
            if (sExpireDate != null)
            {
                DateTime tempVal;
                if (DateTime.TryParseExact(sExpireDate.Trim(), "dd/MM/yyyy", null, DateTimeStyles.None, out tempVal))
                {
                    expireDate = tempVal.ToUniversalTime();
                }
                else
                {
                    expireDate = DateTime.MinValue;
                }
            }
            bool? isStorageLimit = json["isStorageLimit"]?.ToString() == null ? default(bool?) : (json["isStorageLimit"]?.ToString() ?? "false").ToLower() == "true";
            string sStorageLimit = json["storageLimit"]?.ToString();
            long? storageLimit = null;
            if (isStorageLimit.HasValue && sStorageLimit != null)
            {
                // Cast storage limit from mb to kb

                if (long.TryParse(sStorageLimit.Trim(), out long longValue) && longValue >= 0)
                {
                    storageLimit = longValue * 1024;
                }
                else
                {
                    await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("GroupEdit_StorageLimitValidator"));
                    return;
                }
            }

            bool? isSessionsLimit = json["isSessionsLimit"]?.ToString() == null ? default(bool?) : (json["isSessionsLimit"]?.ToString() ?? "false").ToLower() == "true";
            string sessionsLimit = json["sessionsLimit"]?.ToString();
            long? sessionLimit = null;
            if (isSessionsLimit.HasValue && sessionsLimit != null)
            {
                if (long.TryParse(sessionsLimit.Trim(), out long longValue) && longValue >= 0)
                {
                    sessionLimit = long.Parse(sessionsLimit.Trim(), CultureInfo.InvariantCulture);
                }
                else
                {
                    await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("GroupEdit_LimitSessionsValid"));
                    return;
                }
            }

            if (!sgUser.IsActive)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_User_NotActive"));
                return;
            }

            // Same SuperAdmin-only rule as create, but the refusal uses its own localized message.
            if (sgUser.CatalogItem.Permission.GetPermissionType() != UserPermissionType.SuperAdmin) // cannot post site update if not super
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_SiteAdmin_CannotUpdateSiteWithoutSuperAdmin"));
                return;
            }

            try
            {
                // The position that carries isTefPlusAllowed on create is null here, so update
                // never sends a value for it.
                SG.SiteDetails s = helper.AddUpdateSite(siteName, expireDate, isActive, description, null,
                                                        isStorageLimit, storageLimit,
                                                        isSessionsLimit, sessionLimit,
                                                        null, null);

                await WriteResponse(context, HttpStatusCode.OK, s, "");
            }
            catch (Exception exp)
            {
                MessagesAPI.Instance.AddMessage(MessageLevel.Error, Localization.L._("API_Site_UpdateError"), Logger.ParseException(exp), OperationTypeEnum.WebClient, OperationEnum.UpdateSite, sgUser.CatalogItem.Site, sgUser.CatalogItem, null);
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_Site_UpdateError"));
            }
        }

        #endregion //_SITES_

        #region _GROUP_
        /// <summary>
        /// Returns a group of the request's current site to an active SuperAdmin, or to an active
        /// SiteAdmin of that site.
        /// </summary>
        private async Task Do_GetGroup(HttpContext context)
        {
            User sgUser = SFSSettings.Instance.GetSGUser(context);
            if (sgUser == null)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, "", Localization.L._("API_NoUserIsAuthenticated"));
                return;
            }

            // As with siteName, casting the query value joins repeated groupName keys with commas.
            string groupName = (string)context.Request.Query["groupName"];
            if (string.IsNullOrEmpty(groupName))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("Groups_NameRequired"));
                return;
            }

            if (string.IsNullOrEmpty(context?.Items["site"]?.ToString()))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_InvalidRequest"));
                return;
            }

            // Groups are resolved in the request's current site only; the caller's own site
            // matters only in the permission check below.
            ServerSite site = SFSSettings.Instance.GetCurrentServerSite(context);

            var group = CatalogAPI.Instance.GetGroup(site.CatalogItem, groupName);
            if (group == null)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_GroupNotFound"));
                return;
            }

            if (!sgUser.IsActive)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_User_NotActive"));
                return;
            }

            // SuperAdmins may read any group. Anyone else passes only as a SiteAdmin whose own
            // site id equals the current site id. A SiteAdmin of site 3 calling through site 5 is
            // refused, and so is any plain user of site 5.
            if (sgUser.CatalogItem.Permission.GetPermissionType() != UserPermissionType.SuperAdmin)
            {
                if (sgUser.CatalogItem.Site.Id != site.CatalogItem.Id || sgUser.CatalogItem.Permission.GetPermissionType() != UserPermissionType.SiteAdmin)
                {
                    await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_SiteAdmin_CannotFetchGroupInOtherSite"));
                    return;
                }
            }

            try
            {                
                var helper = new SGHelper(context);
                var groupData = helper.GetGroupObject(group);
                await WriteResponse(context, HttpStatusCode.OK, groupData, "");
            }
            catch (Exception exp)
            {               
                // Exceptions raised while building the group object are logged as GetGroup errors
                // and answered with 400 and a fixed localized message.
                MessagesAPI.Instance.AddMessage(MessageLevel.Error, Localization.L._("API_Group_FetchError"), Logger.ParseException(exp), OperationTypeEnum.WebClient, OperationEnum.GetGroup, sgUser.CatalogItem.Site, sgUser.CatalogItem, null);
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_Group_FetchError"));
            }
        }

        /// <summary>
        /// Creates a group in the request's current site from a JSON body. Fields are handled as in
        /// site creation, and the caller must be an active SuperAdmin or an active SiteAdmin of the
        /// current site.
        /// </summary>
        private async Task Do_CreateGroup(HttpContext context)
        {
            User sgUser = SFSSettings.Instance.GetSGUser(context);
            if (sgUser == null)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, "", Localization.L._("API_NoUserIsAuthenticated"));
                return;
            }

            string requestInput = await Methods.GetRequestInputString(context);
            JObject json = null;
            if (!Methods.TryParseJSON(requestInput, ref json))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_InvalidJsonBodyRequest"));
                return;
            }
            
            SGHelper helper = new SGHelper(context);

            string groupName = json["groupName"]?.ToString();
            string desc = json["desc"]?.ToString();
            string defaultUploadsDataSource = json["defaultUploadsDataSource"]?.ToString();
            string sExpireDate = json["expireDate"]?.ToString();
            bool? isActive = json["isActive"]?.ToString() == null ? default(bool?) : (json["isActive"]?.ToString() ?? "false").ToLower() == "true";

            if (string.IsNullOrEmpty(groupName))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("Groups_NameRequired"));
                return;
            }

            if (string.IsNullOrEmpty(context?.Items["site"]?.ToString()))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_InvalidRequest"));
                return;
            }

            ServerSite site = SFSSettings.Instance.GetCurrentServerSite(context);

            //Validate name uniqueness
            var group = CatalogAPI.Instance.GetGroup(site.CatalogItem, groupName);
            // An existing group of this name in the current site ends the request, so this handler
            // passes only new names to AddUpdateGroup.
            if (group != null)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("GroupsEdit_NameAlreadyExists"));
                return;
            }
        

            DateTime expireDate;
            // Same parsing as site creation: a missing or unparsable date becomes
            // DateTime.MinValue without an error.
            if (sExpireDate != null && DateTime.TryParseExact(sExpireDate.Trim(), "dd/MM/yyyy", null, DateTimeStyles.None, out expireDate))
            {
                expireDate = expireDate.ToUniversalTime();
            }
            else
            {
                expireDate = DateTime.MinValue;
            }


            bool? isStorageLimit = json["isStorageLimit"]?.ToString() == null ? default(bool?) : (json["isStorageLimit"]?.ToString() ?? "false").ToLower() == "true";
            string sStorageLimit = json["storageLimit"]?.ToString();
            long? storageLimit = null;
            if (isStorageLimit.HasValue && sStorageLimit != null)
            {
                // Cast storage limit from mb to kb

                if (long.TryParse(sStorageLimit.Trim(), out long longValue) && longValue >= 0)
                {
                    storageLimit = longValue * 1024;
                }
                else
                {
                    await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("GroupEdit_StorageLimitValidator"));
                    return;
                }
            }

            bool? isSessionsLimit = json["isSessionsLimit"]?.ToString() == null ? default(bool?) : (json["isSessionsLimit"]?.ToString() ?? "false").ToLower() == "true";
            string sessionsLimit = json["sessionsLimit"]?.ToString();
            long? sessionLimit = null;
            if (isSessionsLimit.HasValue && sessionsLimit != null)
            {
                if (long.TryParse(sessionsLimit.Trim(), out long longValue) && longValue >= 0)
                {
                    sessionLimit = long.Parse(sessionsLimit.Trim(), CultureInfo.InvariantCulture);
                }
                else
                {
                    await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("GroupEdit_LimitSessionsValid"));
                    return;
                }
            }

            // Check user permission

            ServerSite currSite = SFSSettings.Instance.GetCurrentServerSite(context);            
            if (!sgUser.IsActive)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_User_NotActive"));
                return;
            }

            // SuperAdmins may create groups in any site, and a SiteAdmin only in its own site.
            // Every other role is refused with 400.
            if (sgUser.CatalogItem.Permission.GetPermissionType() != UserPermissionType.SuperAdmin)
            {
                if (sgUser.CatalogItem.Site.Id != currSite.CatalogItem.Id || sgUser.CatalogItem.Permission.GetPermissionType() != UserPermissionType.SiteAdmin)
                {
                    await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_SiteAdmin_CannotCreateGroupInOtherSite"));
                    return;
                }
            }

            try
            {
                // defaultUploadsDataSource is passed through as raw text or null; this handler
                // does not check it.
                SG.GroupDetails gd = helper.AddUpdateGroup(groupName, defaultUploadsDataSource, expireDate, isActive,
                                                           desc, isStorageLimit, storageLimit,
                                                           isSessionsLimit, sessionLimit);

                await WriteResponse(context, HttpStatusCode.OK, gd, "");
            }
            catch (Exception exp)
            {
                // Failures are logged as AddGroup errors with the caller's site and catalog item.
                // The client sees only the localized create error.
                MessagesAPI.Instance.AddMessage(MessageLevel.Error, Localization.L._("API_Group_CreateError"), Logger.ParseException(exp), OperationTypeEnum.WebClient, OperationEnum.AddGroup, sgUser.CatalogItem.Site, sgUser.CatalogItem, null);
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_Group_CreateError"));
            }
        }

        /// <summary>
        /// Updates an existing group of the current site. Fields are handled as in Do_CreateGroup,
        /// except that a missing expireDate is passed as null.
        /// </summary>
        private async Task Do_UpdateGroup(HttpContext context)
        {
            User sgUser = SFSSettings.Instance.GetSGUser(context);
            if (sgUser == null)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, "", Localization.L._("API_NoUserIsAuthenticated"));
                return;
            }

            string requestInput = await Methods.GetRequestInputString(context);
            JObject json = null;
            if (!Methods.TryParseJSON(requestInput, ref json))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_InvalidJsonBodyRequest"));
                return;
            }

            SGHelper helper = new SGHelper(context);

            string groupName = json["groupName"]?.ToString();
            string desc = json["desc"]?.ToString();
            string defaultUploadsDataSource = json["defaultUploadsDataSource"]?.ToString();
            string sExpireDate = json["expireDate"]?.ToString();
            bool? isActive = json["isActive"]?.ToString() == null ? default(bool?) : (json["isActive"]?.ToString() ?? "false").ToLower() == "true";

            if (string.IsNullOrEmpty(groupName))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("Groups_NameRequired"));
                return;
            }

            if (string.IsNullOrEmpty(context?.Items["site"]?.ToString()))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_InvalidRequest"));
                return;
            }

            ServerSite site = SFSSettings.Instance.GetCurrentServerSite(context);

            //Validate group exists
            var group = CatalogAPI.Instance.GetGroup(site.CatalogItem, groupName);
            // Update refuses unknown groups, so AddUpdateGroup only receives names that already
            // exist in the current site.
            if (group == null)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_GroupNotFound"));
                return;
            }

            DateTime? expireDate = null;
            // As in site update, an absent date is passed as null and an unparsable one as
            // DateTime.MinValue.
            if (sExpireDate != null)
            {
                DateTime tempVal;
                if (DateTime.TryParseExact(sExpireDate.Trim(), "dd/MM/yyyy", null, DateTimeStyles.None, out tempVal))
                {
                    expireDate = tempVal.ToUniversalTime();
                }
                else
                {
                    expireDate = DateTime.MinValue;
                }
            }


            bool? isStorageLimit = json["isStorageLimit"]?.ToString() == null ? default(bool?) : (json["isStorageLimit"]?.ToString() ?? "false").ToLower() == "true";
            string sStorageLimit = json["storageLimit"]?.ToString();
            long? storageLimit = null;
            if (isStorageLimit.HasValue && sStorageLimit != null)
            {
                // Cast storage limit from mb to kb

                if (long.TryParse(sStorageLimit.Trim(), out long longValue) && longValue >= 0)
                {
                    storageLimit = longValue * 1024;
                }
                else
                {
                    await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("GroupEdit_StorageLimitValidator"));
                    return;
                }
            }

            bool? isSessionsLimit = json["isSessionsLimit"]?.ToString() == null ? default(bool?) : (json["isSessionsLimit"]?.ToString() ?? "false").ToLower() == "true";
            string sessionsLimit = json["sessionsLimit"]?.ToString();
            long? sessionLimit = null;
            if (isSessionsLimit.HasValue && sessionsLimit != null)
            {
                if (long.TryParse(sessionsLimit.Trim(), out long longValue) && longValue >= 0)
                {
                    sessionLimit = long.Parse(sessionsLimit.Trim(), CultureInfo.InvariantCulture);
                }
                else
                {
                    await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("GroupEdit_LimitSessionsValid"));
                    return;
                }
            }

            ServerSite currSite = SFSSettings.Instance.GetCurrentServerSite(context);            

            if (!sgUser.IsActive)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_User_NotActive"));
                return;
            }

            // Check user permission

            if (sgUser.CatalogItem.Permission.GetPermissionType() != UserPermissionType.SuperAdmin)
            {
                // Same rule as create: the caller must be a SuperAdmin, or a SiteAdmin whose own
                // site is the current one.
                if (sgUser.CatalogItem.Site.Id != currSite.CatalogItem.Id || sgUser.CatalogItem.Permission.GetPermissionType() != UserPermissionType.SiteAdmin)
                {
                    await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_SiteAdmin_CannotUpdateGroupInOtherSite"));
                    return;
                }
            }

            try
            {
                SG.GroupDetails gd = helper.AddUpdateGroup(groupName, defaultUploadsDataSource, expireDate, isActive,
                                                           desc, isStorageLimit, storageLimit,
                                                           isSessionsLimit, sessionLimit);

                await WriteResponse(context, HttpStatusCode.OK, gd, "");
            }
            catch (Exception exp)
            {
                MessagesAPI.Instance.AddMessage(MessageLevel.Error, Localization.L._("API_Group_UpdateError"), Logger.ParseException(exp), OperationTypeEnum.WebClient, OperationEnum.UpdateGroup, sgUser.CatalogItem.Site, sgUser.CatalogItem, null);
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_Group_UpdateError"));
            }
        }
        #endregion //_GROUP_

        #region _USER_

        /// <summary>
        /// Returns one user of the current site. A SuperAdmin target is shown only to SuperAdmins;
        /// other targets are also shown to a SiteAdmin of the current site.
        /// </summary>
        private async Task Do_GetUser(HttpContext context)
        {
            User sgUser = SFSSettings.Instance.GetSGUser(context);
            if (sgUser == null)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, "", Localization.L._("API_NoUserIsAuthenticated"));
                return;
            }

            // A missing username is answered with 403 here, unlike the 400 used for missing site
            // and group names. The user create and update handlers use the same 403.
            string username = (string)context.Request.Query["username"];
            if (string.IsNullOrEmpty(username))
            {
                await WriteResponse(context, HttpStatusCode.Forbidden, null, Localization.L._("Users_UsernameRequired"));
                return;
            }

            ServerSite site = SFSSettings.Instance.GetCurrentServerSite(context);
            // Users are resolved within the current site only.
            CatalogUser user = CatalogAPI.Instance.GetUser(site.CatalogItem, username);
            if (user == null)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_UserNotFound"));
                return;
            }

            //cannot fetch super if not by super
            ServerSite currSite = SFSSettings.Instance.GetCurrentServerSite(context);
            // This runs before the caller's active flag and site rights are checked, so a
            // non-SuperAdmin who asks for a SuperAdmin gets 403 even while inactive.
            if (user.Permission.GetPermissionType() == UserPermissionType.SuperAdmin && sgUser.CatalogItem.Permission.GetPermissionType() != UserPermissionType.SuperAdmin)
            {
                await WriteResponse(context, HttpStatusCode.Forbidden, null, Localization.L._("API_NonSuperAdminCannotRetrieveSuperAdmin"));
                return;
            }

            if (!sgUser.IsActive)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_User_NotActive"));
                return;
            }

            if (sgUser.CatalogItem.Permission.GetPermissionType() != UserPermissionType.SuperAdmin)
            {
                // Because SuperAdmin targets were already handled above, a SiteAdmin of the
                // current site may read any other user of that site. Other roles are refused.
                if (sgUser.CatalogItem.Site.Id != currSite.CatalogItem.Id || sgUser.CatalogItem.Permission.GetPermissionType() != UserPermissionType.SiteAdmin)
                {
                    await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_SiteAdmin_CannotFetchUserInOtherSite"));
                    return;
                }
            }

            //--- fetch user object ---
            try
            {
                var helper = new SGHelper(context);
                var userData = helper.GetUserObject(user);
                await WriteResponse(context, HttpStatusCode.OK, userData, "");
            }
            catch (Exception exp)
            {
                // Serialization failures are logged as GetUser errors; the client receives 400
                // with the fixed fetch error.
                MessagesAPI.Instance.AddMessage(MessageLevel.Error, Localization.L._("API_User_FetchError"), Logger.ParseException(exp), OperationTypeEnum.WebClient, OperationEnum.GetUser, sgUser.CatalogItem.Site, sgUser.CatalogItem, null);
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_User_FetchError"));
            }
        }

        /// <summary>
        /// Creates a user in the current site. After parsing it adjusts flags by permission type
        /// and cloud setting and requires a password for non-cloud users. It then applies the
        /// SuperAdmin, active and site rights checks before calling AddUpdateUser.
        /// </summary>
        private async Task Do_CreateUser(HttpContext context)
        {
            User sgUser = SFSSettings.Instance.GetSGUser(context);
            if (sgUser == null)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, "", Localization.L._("API_NoUserIsAuthenticated"));
                return;
            }

            string requestInput = await Methods.GetRequestInputString(context);
            JObject json = null;
            if (!Methods.TryParseJSON(requestInput, ref json))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_InvalidJsonBodyRequest"));
                return;
            }
            
            SGHelper helper = new SGHelper(context);

            // Text fields stay null when absent. string1 and string2 are passed to AddUpdateUser
            // unchanged.
            string gName = json["groupName"]?.ToString();
            string username = json["username"]?.ToString();
            string string1 = json["string1"]?.ToString();
            string string2 = json["string2"]?.ToString();
            string sExpireDate = json["expireDate"]?.ToString();
            string displayName = json["displayName"]?.ToString();
            string newPassword = json["newPassword"]?.ToString();

            if (string.IsNullOrEmpty(username))
            {
                await WriteResponse(context, HttpStatusCode.Forbidden, null, Localization.L._("Users_UsernameRequired"));
                return;
            }

            //Validate name uniqueness
            ServerSite site = SFSSettings.Instance.GetCurrentServerSite(context);
            CatalogUser user = CatalogAPI.Instance.GetUser(site.CatalogItem, username);
            if (user != null)
            {            
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("UsersEdit_UsernameNonUnique"));
                return;
            }

            // These flags test the token itself for null instead of its text, which gives the same
            // null for a missing key. createAccessToken and passwordChangeRequired may still be
            // cleared further down, depending on the permission type and sgCloudUser.
            bool? createAccessToken = json["createAccessToken"] == null ? default(bool?) : (json["createAccessToken"]?.ToString() ?? "false").ToLower() == "true";
            bool? allowNotifications = json["allowNotifications"]?.ToString() == null ? default(bool?) : (json["allowNotifications"]?.ToString() ?? "false").ToLower() == "true";
            bool? sgCloudUser = json["sgCloudUser"] == null ? default(bool?) : (json["sgCloudUser"]?.ToString() ?? "false").ToLower() == "true";
            bool? passwordChangeRequired = json["passwordChangeRequired"] == null ? default(bool?) : (json["passwordChangeRequired"]?.ToString() ?? "false").ToLower() == "true";
            bool? isActive = json["isActive"] == null ? default(bool?) : (json["isActive"]?.ToString() ?? "false").ToLower() == "true";

            DateTime expireDate;
            if (sExpireDate != null && DateTime.TryParseExact(sExpireDate.Trim(), "dd/MM/yyyy", null, DateTimeStyles.None, out expireDate))
            {
                expireDate = expireDate.ToUniversalTime();
            }
            else
            {
                expireDate = DateTime.MinValue;
            }

            // --- Get SG Permission ---
            var sgPermissionType = SG.SGPermissionType.AccessPolicy;

            // Without a permissionType key the new user gets AccessPolicy. Enum.TryParse here is
            // case-sensitive, so "viewer" is refused while "Viewer" passes, and it also accepts a
            // numeric string. The error text is a fixed English string, not localized.
            string permissionTypeString = json["permissionType"]?.ToString();
            if (permissionTypeString != null && !Enum.TryParse(permissionTypeString, out sgPermissionType))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, "Invalid PermissionType Value");
                return;
            }            

            bool? isStorageLimit = json["isStorageLimit"]?.ToString() == null ? default(bool?) : (json["isStorageLimit"]?.ToString() ?? "false").ToLower() == "true";
            string sStorageLimit = json["storageLimit"]?.ToString();
            long? storageLimit = null;
            if (isStorageLimit.HasValue && sStorageLimit != null)
            {
                // Cast storage limit from mb to kb

                if (long.TryParse(sStorageLimit.Trim(), out long longValue) && longValue >= 0)
                {
                    storageLimit = longValue * 1024;
                }
                else
                {
                    await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("GroupEdit_StorageLimitValidator"));
                    return;
                }
            }

            bool? isSessionsLimit = json["isSessionsLimit"]?.ToString() == null ? default(bool?) : (json["isSessionsLimit"]?.ToString() ?? "false").ToLower() == "true";
            string sessionsLimit = json["sessionsLimit"]?.ToString();
            long? sessionLimit = null;
            if (isSessionsLimit.HasValue && sessionsLimit != null)
            {
                if (long.TryParse(sessionsLimit.Trim(), out long longValue) && longValue >= 0)
                {
                    sessionLimit = long.Parse(sessionsLimit.Trim(), CultureInfo.InvariantCulture);
                }
                else
                {
                    await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("GroupEdit_LimitSessionsValid"));
                    return;
                }
            }
            
            // These clearings run after parsing, so unsupported flags the client sent are dropped
            // rather than refused. Example: permissionType Viewer with passwordChangeRequired true
            // and createAccessToken true keeps only createAccessToken.
            if (sgPermissionType == SG.SGPermissionType.AccessPolicy || sgPermissionType == SG.SGPermissionType.Viewer) // not supported
            {
                passwordChangeRequired = null;
            }
            
            if (sgPermissionType != SG.SGPermissionType.Viewer) // supported only in viewer
            {
                createAccessToken = null;
            }
            
            // With sgCloudUser true, any password and passwordChangeRequired are discarded.
            // Otherwise create requires a non-empty newPassword; a password made only of spaces
            // passes this check.
            if (sgCloudUser.HasValue && sgCloudUser.Value) // use only credentials from sg cloud
            {
                newPassword = null;
                passwordChangeRequired = null;
            }
            else if (newPassword == null || newPassword == string.Empty)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("User_Create_Password_Must_Be_Passed"));
                return;
            }
                        
            ServerSite currSite = SFSSettings.Instance.GetCurrentServerSite(context);
            // Only a SuperAdmin may create a SuperAdmin. This check answers 403 and runs before
            // the caller's active and site checks.
            if (sgPermissionType == SG.SGPermissionType.SuperAdmin && sgUser.CatalogItem.Permission.GetPermissionType() != UserPermissionType.SuperAdmin)
            {
                await WriteResponse(context, HttpStatusCode.Forbidden, null, Localization.L._("API_NonSuperAdminCannotCreateSuperAdmin"));
                return;
            }

            if (!sgUser.IsActive)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_User_NotActive"));
                return;
            }
            
            if (sgUser.CatalogItem.Permission.GetPermissionType() != UserPermissionType.SuperAdmin)
            {
                if (sgUser.CatalogItem.Site.Id != currSite.CatalogItem.Id || sgUser.CatalogItem.Permission.GetPermissionType() != UserPermissionType.SiteAdmin)
                {
                    await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_SiteAdmin_CannotCreateUserInOtherSite"));
                    return;
                }
            }

            //--- create/update user ---
            try
            {
                // The update handler calls the same AddUpdateUser, but create always passes a
                // non-null permission type. expireDate here is DateTime.MinValue when it was
                // absent or unparsable.
                var user1 = helper.AddUpdateUser(gName, username, sgPermissionType, string1, string2, expireDate,
                                                isActive, displayName, isStorageLimit, storageLimit, isSessionsLimit, sessionLimit,
                                                allowNotifications, newPassword, passwordChangeRequired, sgCloudUser,
                                                createAccessToken);
                
                await WriteResponse(context, HttpStatusCode.OK, user1, "");
            }
            catch (Exception exp)
            {
                MessagesAPI.Instance.AddMessage(MessageLevel.Error, Localization.L._("API_User_CreateError"), Logger.ParseException(exp), OperationTypeEnum.WebClient, OperationEnum.AddUser, sgUser.CatalogItem.Site, sgUser.CatalogItem, null);
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_User_CreateError"));
            }
        }

        /// <summary>
        /// Updates an existing user of the current site. Unlike create, permissionType is optional
        /// and a missing password is allowed, so fields that were not sent reach AddUpdateUser as
        /// null.
        /// </summary>
        private async Task Do_UpdateUser(HttpContext context)
        {
            User sgUser = SFSSettings.Instance.GetSGUser(context);
            if (sgUser == null)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, "", Localization.L._("API_NoUserIsAuthenticated"));
                return;
            }

            string requestInput = await Methods.GetRequestInputString(context);
            JObject json = null;
            if (!Methods.TryParseJSON(requestInput, ref json))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_InvalidJsonBodyRequest"));
                return;
            }
            
            SGHelper helper = new SGHelper(context);

            string gName = json["groupName"]?.ToString();
            string username = json["username"]?.ToString();
            string string1 = json["string1"]?.ToString();
            string string2 = json["string2"]?.ToString();
            string sExpireDate = json["expireDate"]?.ToString();
            string displayName = json["displayName"]?.ToString();
            string newPassword = json["newPassword"]?.ToString();
            
            if (string.IsNullOrEmpty(username))
            {
                await WriteResponse(context, HttpStatusCode.Forbidden, null, Localization.L._("Users_UsernameRequired"));
                return;
            }

            //Validate user exists
            ServerSite site = SFSSettings.Instance.GetCurrentServerSite(context);
            // Update needs the user to exist in the current site. The reply key API_User_NotExist
            // differs from the fetch handler's API_UserNotFound.
            CatalogUser user = CatalogAPI.Instance.GetUser(site.CatalogItem, username);
            if (user == null)
            {               
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_User_NotExist"));
                return;
            }

            bool? createAccessToken = json["createAccessToken"] == null ? default(bool?) : (json["createAccessToken"]?.ToString() ?? "false").ToLower() == "true";
            bool? allowNotifications = json["allowNotifications"]?.ToString() == null ? default(bool?) : (json["allowNotifications"]?.ToString() ?? "false").ToLower() == "true";
            bool? sgCloudUser = json["sgCloudUser"] == null ? default(bool?) : (json["sgCloudUser"]?.ToString() ?? "false").ToLower() == "true";
            bool? passwordChangeRequired = json["passwordChangeRequired"] == null ? default(bool?) : (json["passwordChangeRequired"]?.ToString() ?? "false").ToLower() == "true";
            bool? isActive = json["isActive"] == null ? default(bool?) : (json["isActive"]?.ToString() ?? "false").ToLower() == "true";

            // A missing date is passed as null, and a present but unparsable one as
            // DateTime.MinValue.
            DateTime? expireDate = null;
            if (sExpireDate != null)
            {
                DateTime tempVal;
                if (DateTime.TryParseExact(sExpireDate.Trim(), "dd/MM/yyyy", null, DateTimeStyles.None, out tempVal))
                {
                    expireDate = tempVal.ToUniversalTime();
                }
                else
                {
                    expireDate = DateTime.MinValue;
                }
            }

            // --- Get SG Permission ---

            SG.SGPermissionType? sgPermissionType = null;

            // permissionType stays null when absent and is passed that way. Enum.IsDefined with a
            // string matches member names only, case-sensitively, so "Viewer" passes while
            // "viewer" or a numeric string gets the English error.
            string permissionTypeString = json["permissionType"]?.ToString();
            if (permissionTypeString != null)
            {
                if (Enum.IsDefined(typeof(SG.SGPermissionType), permissionTypeString))
                {
                    sgPermissionType = (SG.SGPermissionType)Enum.Parse(typeof(SG.SGPermissionType), permissionTypeString);
                }
                else
                {
                    await WriteResponse(context, HttpStatusCode.BadRequest, null, "Invalid PermissionType Value");
                    return;
                }
            }
            

            bool? isStorageLimit = json["isStorageLimit"]?.ToString() == null ? default(bool?) : (json["isStorageLimit"]?.ToString() ?? "false").ToLower() == "true";
            string sStorageLimit = json["storageLimit"]?.ToString();
            long? storageLimit = null;
            if (isStorageLimit.HasValue && sStorageLimit != null)
            {
                // Cast storage limit from mb to kb

                if (long.TryParse(sStorageLimit.Trim(), out long longValue) && longValue >= 0)
                {
                    storageLimit = longValue * 1024;
                }
                else
                {
                    await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("GroupEdit_StorageLimitValidator"));
                    return;
                }
            }

            bool? isSessionsLimit = json["isSessionsLimit"]?.ToString() == null ? default(bool?) : (json["isSessionsLimit"]?.ToString() ?? "false").ToLower() == "true";
            string sessionsLimit = json["sessionsLimit"]?.ToString();
            long? sessionLimit = null;
            if (isSessionsLimit.HasValue && sessionsLimit != null)
            {
                if (long.TryParse(sessionsLimit.Trim(), out long longValue) && longValue >= 0)
                {
                    sessionLimit = long.Parse(sessionsLimit.Trim(), CultureInfo.InvariantCulture);
                }
                else
                {
                    await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("GroupEdit_LimitSessionsValid"));
                    return;
                }
            }

            // Comparisons with a null permission type are false, so passwordChangeRequired
            // survives when no permissionType is sent. The next check is the reverse: null !=
            // Viewer is true, so createAccessToken is cleared unless this same request sends
            // permissionType Viewer, even for a user who is already a viewer.
            if (sgPermissionType == SG.SGPermissionType.AccessPolicy || sgPermissionType == SG.SGPermissionType.Viewer) // not supported
            {
                passwordChangeRequired = null;
            }

            if (sgPermissionType != SG.SGPermissionType.Viewer) // supported only in viewer
            {
                createAccessToken = null;
            }

            if (sgCloudUser.HasValue && sgCloudUser.Value) // use only credentials from sg cloud
            {
                newPassword = null;
                passwordChangeRequired = null;
            }
            else if  (newPassword != null && newPassword == string.Empty) 
            { 
                // Update lets newPassword be absent, meaning no new password is sent, but refuses
                // an explicitly empty string. sgCloudUser true skips this check and clears the
                // password instead.
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("User_Update_Password_Must_Be_Passed"));
                return;
            }
            

            ServerSite currSite = SFSSettings.Instance.GetCurrentServerSite(context);
            // Handle super admin edit

            if (user.Permission.GetPermissionType() == UserPermissionType.SuperAdmin || sgPermissionType == SG.SGPermissionType.SuperAdmin)
            {
                // Only SuperAdmins may touch a SuperAdmin, in either direction: editing a user who
                // is one now, or promoting someone to it. Both cases answer 403 before the active
                // and site checks.
                if (sgUser.CatalogItem.Permission.GetPermissionType() != UserPermissionType.SuperAdmin)
                {
                    await WriteResponse(context, HttpStatusCode.Forbidden, null, Localization.L._("API_NonSuperAdminCannotUpdateSuperAdmin"));
                    return;
                }
            }

            if (!sgUser.IsActive)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_User_NotActive"));
                return;
            }

            if (sgUser.CatalogItem.Permission.GetPermissionType() != UserPermissionType.SuperAdmin)
            {
                // A SiteAdmin of the current site may update that site's non-SuperAdmin users,
                // including changing their role to anything but SuperAdmin.
                if (sgUser.CatalogItem.Site.Id != currSite.CatalogItem.Id || sgUser.CatalogItem.Permission.GetPermissionType() != UserPermissionType.SiteAdmin)
                {
                    await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_SiteAdmin_CannotUpdateUserInOtherSite"));
                    return;
                }
            }

            //--- create/update user ---
            try
            {
                var user1 = helper.AddUpdateUser(gName, username, sgPermissionType, string1, string2, expireDate,
                                        isActive, displayName, isStorageLimit, storageLimit,  isSessionsLimit, sessionLimit,
                                        allowNotifications, newPassword, passwordChangeRequired, sgCloudUser,
                                        createAccessToken);

                await WriteResponse(context, HttpStatusCode.OK, user1, "");
            }
            catch (Exception exp)
            {
                // Failures are logged as UpdateUser errors; the exception detail stays in the log
                // and the client gets the fixed update error.
                MessagesAPI.Instance.AddMessage(MessageLevel.Error, Localization.L._("API_User_UpdateError"), Logger.ParseException(exp), OperationTypeEnum.WebClient, OperationEnum.UpdateUser, sgUser.CatalogItem.Site, sgUser.CatalogItem, null);
                await WriteResponse(context, HttpStatusCode.BadRequest, null, Localization.L._("API_User_UpdateError"));
            }
        }

        #endregion //_USER_

        #region _EXPORT_

        /// <summary>
        /// Serves export status and single-use CSV downloads for the current site, after checking
        /// the route values and reading the export's status file.
        /// </summary>
        private async Task Do_Export(HttpContext context, string type, string action, string exportId)
        {
            User sgUser = SFSSettings.Instance.GetSGUser(context);
            if (sgUser == null)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, "", Localization.L._("API_NoUserIsAuthenticated"));
                return;
            }

            // type and action are trimmed and lowercased only for these checks, so "Reports" and "
            // reports " are both accepted.
            if (!new string[]{ "reports", "systemoperations" }.Contains(type.Trim().ToLower()))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, "", string.Format(Localization.L._("API_ExportUnknownType"), type)); 
                return;
            }

            if (!new string[] { "status", "download" }.Contains(action.Trim().ToLower()))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, "", string.Format(Localization.L._("API_ExportUnknownAction"), action));
                return;
            }

            Guid id;

            // The id must parse as a Guid, but the file names below are built from the exportId
            // string as received; the parsed value is not used further.
            if (!Guid.TryParse(exportId.Trim().ToLower(), out id))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, "", string.Format(Localization.L._("API_ExportIllegalId"), exportId));
                return;
            }

            ServerSite currentSite = SFSSettings.Instance.GetCurrentServerSite(HttpContext);

            // Exports are kept per site. For a site named "Main" with id 7, reports live under the
            // reports root in "main_7", and system operations under the same subfolder of the
            // other root.
            string exportsFolderPath = (type.Trim().ToLower() == "reports" ? SGServerInit.ExportsReportsFolder : SGServerInit.ExportsSystemOperationsFolder);
            exportsFolderPath = Path.Combine(exportsFolderPath, $"{currentSite.Name.ToLower()}_{currentSite.CatalogItem.Id}");

            // Each export is a pair of files: <exportId>.csv holds the data, and
            // <exportId>.csv.status holds its state on the first line.
            string exportCsvPath = Path.Combine(exportsFolderPath, exportId + ".csv");
            string exportStatusPath = exportCsvPath + ".status";

            // Failed is only the placeholder for TryParse. A missing status file, or a first line
            // that does not name an ExportStatus value (compared case-insensitively), is answered
            // as not found with 400.
            var exportStatus = Catalog.StatisticsAPI.ExportStatus.Failed;
            if (!System.IO.File.Exists(exportStatusPath) || !Enum.TryParse(System.IO.File.ReadAllLines(exportStatusPath)[0].Trim(), true, out exportStatus))
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, "", string.Format((type.Trim().ToLower() == "reports" ? Localization.L._("API_ExportReportNotFound") : Localization.L._("API_ExportSystemOperationNotFound")), exportId));
                return;
            }

            switch (action.Trim().ToLower())
            {
                case "status":
                    // The status reply carries the id, the state name and a download url that is
                    // filled in only for Done. The url starts with the site name as stored and
                    // keeps the type exactly as typed in the route.
                    await WriteResponse(context, HttpStatusCode.OK, new { id = exportId, status = exportStatus.ToString(), url = (exportStatus != Catalog.StatisticsAPI.ExportStatus.Done ? "" : $"/{currentSite.Name}/api/v1/export/{type}/download/{exportId}") }, "");
                    break;
                case "download":
                    // A download before the export is Done, or after the csv is gone, answers 400
                    // with the current state as data and no message.
                    if (exportStatus != Catalog.StatisticsAPI.ExportStatus.Done || !System.IO.File.Exists(exportCsvPath))
                    {
                        await WriteResponse(context, HttpStatusCode.BadRequest, new { id = exportId, status = exportStatus.ToString() }, "");
                        return;
                    }

                    // The suggested file name uses the type as typed in the route, so a request
                    // for "Reports" downloads Reports_export.csv. A content-disposition header
                    // that is already set is left as it is.
                    var csvResponseContentDisposition = "attachment; filename=\"" + type + "_export.csv\"";
                    if (csvResponseContentDisposition != null && !context.Response.Headers.ContainsKey("content-disposition"))
                    {
                        context.Response.Headers.Append("content-disposition", csvResponseContentDisposition);
                    }

                    // The CSV is streamed as raw file content, not wrapped in the JSON envelope.
                    context.Response.StatusCode = 200;
                    await context.Response.SendFileAsync(exportCsvPath);

                    // Once the file is sent, both files are deleted on a background task that is
                    // not awaited, so an export can be downloaded only once. A later status or
                    // download request finds no status file and gets the not-found error. Delete
                    // failures are only logged under the site name.
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            System.IO.File.Delete(exportStatusPath);
                            System.IO.File.Delete(exportCsvPath);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Failed to delete export files", ex, currentSite.Name);
                        }
                    });
                    break;
            }

        }

        #endregion

        #region _FUSERS_STATUS_DATA_

        /// <summary>
        /// For a SuperAdmin caller, runs a TG request and returns its XML reply inside the JSON
        /// envelope. No active-flag check is made here.
        /// </summary>
        private async Task Do_FusersStatusData(HttpContext context)
        {
            LanriDor.Settings.User sgUser = SFSSettings.Instance.GetSGUser(context);
            if (sgUser == null)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, "", Localization.L._("API_NoUserIsAuthenticated")); 
                return;
            }

            // Only super admins
            if (sgUser.CatalogItem.Permission.GetPermissionType() != UserPermissionType.SuperAdmin)
            {
                await WriteResponse(context, HttpStatusCode.BadRequest, "", Localization.L._("API_SuperAdminPrivilegesNeeded"));
                return;
            }

            try
            {                
                // A new TG is built from the app configuration on each call and given this request
                // and a fixed argument; its reply is read back afterwards as bytes.
                var tg = new LanriDor.Web.Internal.TGProvider.TG(_appConfig);
                await tg.ProcessRequest(context, "96");                
                var responseData = tg.GetResponseData();
                // The bytes are decoded as UTF-8 and must form valid XML. The XML is then sent as
                // a JSON string in data, so callers parse it a second time.
                var responseAsXmlString = Encoding.UTF8.GetString(responseData);
                if (!Methods.IsValidXml(responseAsXmlString))
                {
                    // Output that is not XML is answered with 500, with that text formatted into
                    // the localized error message.
                    await WriteResponse(context, HttpStatusCode.InternalServerError, "", string.Format(Localization.L._("API_InternalServerError"), responseAsXmlString));
                    return;
                }
                await WriteResponse(context, HttpStatusCode.OK, responseAsXmlString, "");
             }
            catch (Exception exp)
            {
                
                // Unlike the catalog handlers, exceptions here go to Logger rather than
                // MessagesAPI, and the client gets a 500 with a fixed message.
                Logger.Error(Localization.L._("API_FailedRetrieveFusersStatusData"), exp);
                await WriteResponse(context, HttpStatusCode.InternalServerError, "", Localization.L._("API_FailedRetrieveFusersStatusData"));
            }
        }

        #endregion

    }
}
