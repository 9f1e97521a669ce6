/*
 * Handles a provisioning request that makes sure an organization group and its two standard
 * accounts exist in a catalog site, and answers with JSON. GetOrganizationDetails identifies the
 * caller, reads site and orgID from the JSON body and checks that the caller may act in that site.
 * It then gets or creates the group and a publisher and a viewer user tied to it. Each failure is
 * thrown as a plain Exception inside the try block, and the catch writes it out as a Fail JSON
 * body, so errors are reported in the response rather than thrown to the caller.
 */
using Catalog.Model;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LanriDor.Settings;
using System.Text.RegularExpressions;

namespace LanriDor.Web.Internal.PMAutomationProvider
{
    public class PMAutomation
    {
        /// <summary>
        /// Gets the organization details.
        /// </summary>
        /// <param name="context">The HTTP context.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">unknown SGS user</exception>
        /// <exception cref="System.Exception">site parameter is missing</exception>
        /// <exception cref="System.Exception">site '" + site + "' doesn't exist in SGS</exception>
        /// <exception cref="System.Exception">user '" + sgUser.Username + "' is not allowed to perform actions in site '" + serverSite.Name + "'</exception>
        /// <exception cref="System.Exception">organization ID (orgID) parameter is missing</exception>
        /// <exception cref="System.Exception">'" + organizationId + "' is not valid organization ID (orgID). Should contain only letters and numbers and max length of 50</exception>
        /// <exception cref="System.Exception">user '" + publisherUserName + "' already exists for a different organization ('" + publisherUser.GroupName + "')</exception>
        /// <exception cref="System.Exception">user '" + viewerUserName + "' already exists for a different organization ('" + viewerUser.GroupName + "')</exception>
        /// <exception cref="System.Exception">failed to generate a token for a viewer user</exception>
        public static async Task GetOrganizationDetails(HttpContext context)
        {
            // Set before the try so both the success body and the Fail body go out as JSON.
            context.Response.ContentType = "application/json";
            string res = null;
            try
            {
                var sgUser = SFSSettings.Instance.GetSGUser(context);
                if (sgUser == null)
                {
                    throw new Exception("unknown SGS user");
                }

                // don't remove!
                JObject jsonInput = JObject.Parse(await IxvaTo.Common.Methods.GetRequestInputString(context));

                //Parse In Json file the site parameter
                var site = jsonInput["site"]?.ToString().Trim();
                // A missing key, a null value and a whitespace-only value all end here because the
                // value is trimmed first.
                if (string.IsNullOrEmpty(site))
                {
                    throw new Exception("site parameter is missing");
                }

                var serverSite = SFSSettings.Instance.GetServerSite(site);
                if (serverSite == null)
                {
                    throw new Exception("site '" + site + "' doesn't exist in SGS");
                }

                // SuperAdmin may act in any site and SiteAdmin only in the site whose catalog Id
                // matches its own; every other permission type is rejected.
                if ((sgUser.CatalogItem.Permission.GetPermissionType() != UserPermissionType.SuperAdmin && sgUser.CatalogItem.Permission.GetPermissionType() != UserPermissionType.SiteAdmin) ||
                (sgUser.CatalogItem.Permission.GetPermissionType() == UserPermissionType.SiteAdmin && sgUser.CatalogItem.Site.Id != serverSite.CatalogItem.Id))
                {
                    throw new Exception("user '" + sgUser.Username + "' is not allowed to perform actions in site '" + serverSite.Name + "'");
                }

                var organizationId = jsonInput["orgID"]?.ToString().Trim();
                if (string.IsNullOrEmpty(organizationId))
                {
                    throw new Exception("organization ID (orgID) parameter is missing");
                }

                CatalogGroup organization = CatalogAPI.Instance.GetGroup(serverSite.CatalogItem, organizationId);

                // The orgID format is enforced only when the group has to be created; an existing
                // group is used whatever its name.
                if (organization == null)
                {
                    // Accepts 1 to 40 ASCII letters or digits in any case, e.g. "Acme42" passes
                    // while "acme-1" fails.
                    if (!Regex.IsMatch(organizationId, "^[a-z0-9]{1,40}$", RegexOptions.IgnoreCase))
                    {
                        throw new Exception("'" + organizationId + "' is not valid organization ID (orgID). Should contain only letters and numbers and max length of 50");
                    }

                    organization = new CatalogGroup();
                    organization.Name = organizationId;
                    organization.Description = organizationId + " - added by PM Automation process";
                    organization.Site = serverSite.CatalogItem;
                    // The new group takes the data source of the first group returned for the
                    // site.
                    organization._DataSource = CatalogAPI.Instance.GetGroups(serverSite.CatalogItem)[0]._DataSource;
                    organization.IsActive = true;

                    CatalogAPI.Instance.AddGroup(organization);
                }
                // Account names derive from the orgID, e.g. orgID "acme" gives "acme_publisher"
                // and "acme_viewer".
                string publisherUserName = organizationId + "_publisher";
                CatalogUser publisherUser = CatalogAPI.Instance.GetUser(serverSite.CatalogItem, publisherUserName);
                // An existing account with the derived name is reused only if it belongs to this
                // group; otherwise the request fails.
                if (publisherUser != null && publisherUser._Group.Id != organization.Id)
                {
                    throw new Exception("user '" + publisherUserName + "' already exists for a different organization ('" + publisherUser.GroupName + "')");
                }

                string viewerUserName = organizationId + "_viewer";
                CatalogUser viewerUser = CatalogAPI.Instance.GetUser(serverSite.CatalogItem, viewerUserName);
                if (viewerUser != null && viewerUser._Group.Id != organization.Id)
                {
                    throw new Exception("user '" + viewerUserName + "' already exists for a different organization ('" + viewerUser.GroupName + "')");
                }


                // Both ownership checks run before either account is created, so a conflict on the
                // viewer name stops the request before a publisher account is added.
                if (publisherUser == null)
                {
                    publisherUser = new CatalogUser();
                    publisherUser.Username = publisherUserName;
                    publisherUser.Site = serverSite.CatalogItem;
                    publisherUser.IsActive = true;
                    publisherUser.IsSGCloudUser = false;
                    publisherUser.DisplayName = organizationId + " Publisher";
                    // The generated password is not put in the response; only the publisher's
                    // username is returned.
                    publisherUser.SetNewPassword(CatalogUser.GenerateNewPassword());
                    publisherUser.Permission.SetType(UserPermissionType.Publisher);
                    publisherUser._Group = organization;

                    CatalogAPI.Instance.AddUser(publisherUser);
                }

                if (viewerUser == null)
                {
                    viewerUser = new CatalogUser();
                    viewerUser.Username = viewerUserName;
                    viewerUser.Site = serverSite.CatalogItem;
                    viewerUser.IsActive = true;
                    viewerUser.IsSGCloudUser = false;
                    viewerUser.DisplayName = organizationId + " Viewer";
                    viewerUser.SetNewPassword(CatalogUser.GenerateNewPassword());
                    viewerUser.Permission.SetType(UserPermissionType.Viewer);
                    viewerUser._Group = organization;

                    // The token is obtained and checked before AddUser, so an empty token stops
                    // the request without adding the viewer account.
                    var token2 = CatalogAPI.Instance.GenerateAccessToken();
                    if (!string.IsNullOrEmpty(token2))
                    {
                        viewerUser.AccessTokenKey = token2;
                    }
                    else
                    {
                        throw new Exception("failed to generate a token for a viewer user");
                    }
                    CatalogAPI.Instance.AddUser(viewerUser);
                }

                // For a viewer that already existed, the token returned is the one already stored
                // on that account; a new token is generated only for a new viewer.
                var resp = new
                {
                    status = IxvaTo.Common.SGResultType.Success.ToString(),
                    site = site,
                    organization_id = organizationId,
                    publisher = new { username = publisherUser.Username },
                    viewer = new { token = viewerUser?.AccessTokenKey }
                };

                res = JObject.FromObject(resp).ToString();

                await context.Response.WriteAsync(res);
            }
            catch (Exception ex)
            {
                // The error body carries the message after a fixed prefix and leaves the HTTP
                // status code unchanged, so callers must read the status field to detect failure.
                var resp = new
                {
                    status = "Fail",
                    message = "SGS - GetPublishDetails: " + ex.Message
                };

                res = JObject.FromObject(resp).ToString();

                await context.Response.WriteAsync(res);
            }
        }
    }
}
