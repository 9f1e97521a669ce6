using Catalog.Model;
using LanriDor.ObjectsManager;
using LanriDor.Security;
using LanriDor.Settings;
using LanriDor.Web.SGCustomMiddlewares;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Linq;
using System.Globalization;
using System.ComponentModel;

namespace LanriDor.Web.Internal.SGCloudProvider
{
    /// <summary>
    /// SGCloud API internal methods
    /// </summary>
    public class SGCloud
    {
        private const string DATETIME_FORMAT = "yyyy-MM-dd HH:mm:ss:ffffff";

        /// <summary>
        /// return site details by requested id
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static async Task GetSiteById(HttpContext context)
        {
            context.Response.ContentType = "application/json";
            string result = null;

            try
            {
                // validation
                ValidateUserDataHeader(context);

                //get the siteid parameter
                string siteId = (string)context.Request.Query["siteid"];

                //try convert string id to long
                long id = 0;
                if (!long.TryParse(siteId, out id))
                {
                    var rs = new
                    {
                        Result = "Fail",
                        Message = "Cannot parse site id"
                    };
                    result = JObject.FromObject(rs).ToString();
                    await context.Response.WriteAsync(result);
                    return;
                }

                //catalog item by geiven id
                var catalogSite = Catalog.Model.CatalogAPI.Instance.GetSite(id);

                //not found in db
                var noResult = new
                {
                    Result = "NotFound"
                };
                result = JObject.FromObject(noResult).ToString();

                if (catalogSite != null)
                {
                    //create the response
                    object data = GetSiteObject(catalogSite);
                    result = JObject.FromObject(data).ToString();
                }
            }
            catch (Exception ex)
            {
                Logger.Admin("GetSiteById", ex);
                var rs = new
                {
                    Result = "Fail",
                    Message = ex.Message
                };
                result = JObject.FromObject(rs).ToString();
            }

            await context.Response.WriteAsync(result);
        }

        /// <summary>
        /// return site details by name
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static async Task GetSiteByName(HttpContext context)
        {
            context.Response.ContentType = "application/json";
            string result = null;

            try
            {
                // validation
                ValidateUserDataHeader(context);

                //get the sitename parameter
                string siteName = (string)context.Request.Query["sitename"];

                //get server site by givne name
                var serverSite = SFSSettings.Instance.GetServerSite(siteName);

                //not found in db
                var noResult = new
                {
                    Result = "NotFound"
                };
                result = JObject.FromObject(noResult).ToString();

                if (serverSite != null)
                {
                    //create the response
                    object data = GetSiteObject(serverSite.CatalogItem);
                    result = JObject.FromObject(data).ToString();
                }
            }
            catch (Exception ex)
            {
                var rs = new
                {
                    Result = "Fail",
                    Message = ex.Message
                };
                result = JObject.FromObject(rs).ToString();
            }

            await context.Response.WriteAsync(result);
        }

        /// <summary>
        /// return sites details by list of emails
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static async Task GetSitesListByEmails(HttpContext context)
        {
            context.Response.ContentType = "application/json";
            string result = null;

            try
            {
                // validation
                ValidateUserDataHeader(context);

                //get request data
                JObject req = JObject.Parse(await Methods.GetRequestInputString(context));

                //the emails with comma separated
                string emails = req["data"]?.ToString();
                if(string.IsNullOrEmpty(emails))
                {
                    throw new Exception("Email List is missing in the request data");
                }

                //convert the emails string to list
                var emailsList = emails.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();

                //dictionary for mapping emails with site
                var emailsDictionary = new Dictionary<string, string>();

                //dictionary for mapping sites with site details
                var sitesDictionary = new Dictionary<string, object>();

                //loop thruogh the emails and create the maps
                foreach (var email in emailsList)
                {
                    //if not exist in results until now 
                    if (!emailsDictionary.ContainsKey(email.Trim().ToLower()))
                    {
                        //if email exist as SG user
                        var catalogSite = SFSSettings.Instance.GetSGUser(email)?.CatalogItem.Site;

                        //if exist and active
                        if (catalogSite != null)
                        {
                            //if siste not exist in results until now
                            if (!sitesDictionary.ContainsKey(catalogSite.Name.ToLower()))
                            {
                                //create the site details object
                                object data = GetSiteObject(catalogSite);
                                sitesDictionary.Add(catalogSite.Name.ToLower(), data);
                            }

                            //add email to sites map
                            emailsDictionary.Add(email.Trim().ToLower(), catalogSite.Name.ToLower());
                        }
                    }
                }

                //crete the response
                var rs = new
                {
                    Result = SGResultType.Success.ToString(),
                    Emails = emailsDictionary,
                    Sites = sitesDictionary
                };

                result = JObject.FromObject(rs).ToString();
            }
            catch (Exception ex)
            {
                var rs = new
                {
                    Result = "Fail",
                    Message = Logger.ParseException(ex)
                };

                result = JObject.FromObject(rs).ToString();
            }

            await context.Response.WriteAsync(result);
        }

        /// <summary>
        /// return all sites
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static async Task GetSitesList(HttpContext context)
        {
            context.Response.ContentType = "application/json";
            string result = null;

            try
            {
                // validation
                ValidateUserDataHeader(context);

                //get list of server sites
                List<object> sites = new List<object>();
                var serverSitesList = SFSSettings.Instance.Sites.GetAll();

                //build the list with site data
                foreach (ServerSite ss in serverSitesList)
                {
                    object data = GetSiteObject(ss.CatalogItem);
                    sites.Add(data);
                }

                //create the data
                var rs = new
                {
                    Result = SGResultType.Success.ToString(),
                    Sites = sites
                };

                result = JObject.FromObject(rs).ToString();
            }
            catch (Exception ex)
            {
                var rs = new
                {
                    Result = "Fail",
                    Message = Logger.ParseException(ex)
                };

                result = JObject.FromObject(rs).ToString();
            }

            await context.Response.WriteAsync(result);
        }

        /// <summary>
        /// update site by id
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static async Task UpdateSite(HttpContext context)
        {
            context.Response.ContentType = "application/json";
            string result = null;
            try
            {
                // validation
                ValidateUserDataHeader(context);

                //get parameters
                string siteId = (string)context.Request.Query["siteid"];
                string strExpirationDT = (string)context.Request.Query["expirationdt"];
                string strMaxStorage = (String)context.Request.Query["maxstorage"];
                string strMaxConcurrent = (String)context.Request.Query["maxconcurrent"];

                string dataName = (String)context.Request.Query["dataname"];
                string isActive = (String)context.Request.Query["isactive"];
                string isTefPlusAllowed = (string)context.Request.Query["istefplusallowed"];
                string isPublicProjectAllowed = (string)context.Request.Query["isPublicProjectAllowed"];

                bool isTrueActive = new string[] { "true", "1" }.Contains((isActive ?? "false").ToLower());
                bool tefPlusAllowed = context.Request.Query["istefplusallowed"].ToString().ToLower() == "true";
                bool isPublicProjectAllowedAllowed = context.Request.Query["ispublicprojectallowed"].ToString().ToLower() == "true";

                //try parsing the site id
                long id = 0;
                long.TryParse(siteId ?? "0", out id);

                //get requested site by id
                var catalogSite = CatalogAPI.Instance.GetSite(id);

                if (catalogSite == null)
                {
                    var noResult = new
                    {
                        Result = "Fail",
                        Message = string.Format("Cannot find requested site by the given ID ({0})", siteId)
                    };
                    result = JObject.FromObject(noResult).ToString();
                    await context.Response.WriteAsync(result);
                    return;
                }

                //try parsing input AS EXPIRATION DATE
                DateTime expirationDT = DateTime.MinValue;
                if (!string.IsNullOrEmpty(strExpirationDT) && DateTime.TryParseExact(strExpirationDT, DATETIME_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out expirationDT) == false)
                {
                    var noResult = new
                    {
                        Result = "Fail",
                        Message = "Cannot parse expiration date"
                    };
                    result = JObject.FromObject(noResult).ToString();
                    await context.Response.WriteAsync(result);
                    return;
                }

                //try parsing input AS MAX STORAGE
                double maxStorage = 0;
                if (!string.IsNullOrEmpty(strMaxStorage) && double.TryParse(strMaxStorage, out maxStorage) == false)
                {
                    var noResult = new
                    {
                        Result = "Fail",
                        Message = "Cannot parse max storage"
                    };
                    result = JObject.FromObject(noResult).ToString();
                    await context.Response.WriteAsync(result);
                    return;
                }

                //try parsing input AS MAX CONCURRENT
                double maxConcurrent = 0;
                if (!string.IsNullOrEmpty(strMaxConcurrent) && double.TryParse(strMaxConcurrent, out maxConcurrent) == false)
                {
                    var noResult = new
                    {
                        Result = "Fail",
                        Message = "Cannot parse max concurrent"
                    };
                    result = JObject.FromObject(noResult).ToString();
                    await context.Response.WriteAsync(result);
                    return;
                }

                //update ACTIVE FLAG
                if (!string.IsNullOrEmpty(isActive))
                {
                    catalogSite.IsActive = isTrueActive;
                }

                //update EXPIRATION DATE
                if (!string.IsNullOrEmpty(strExpirationDT))
                {
                    catalogSite.ExpireDate = expirationDT;
                }

                //update MAX STORAGE
                if (!string.IsNullOrEmpty(strMaxStorage))
                {
                    catalogSite.LimitStorageFlag = true;
                    catalogSite.LimitStorageValueMB = (long)maxStorage;
                }

                //update MAX CONCURRENT
                if (!string.IsNullOrEmpty(strMaxConcurrent))
                {
                    catalogSite.LimitSessionsFlag = true;
                    catalogSite.LimitSessionsValue = (long)maxConcurrent;
                }

                //update TEF PLUS ALLOWED
                if (!string.IsNullOrEmpty(isTefPlusAllowed))
                {
                    catalogSite.IsTefPlusAllowed = tefPlusAllowed;
                }

                //update Public Project Allowed
                if (!string.IsNullOrEmpty(isPublicProjectAllowed))
                {
                    catalogSite.IsPublicProjectAllowed = isPublicProjectAllowedAllowed;
                }

                //update catalog site
                CatalogAPI.Instance.UpdateSite(catalogSite);

                //if there was a requst to update the layers group
                if (!string.IsNullOrEmpty(dataName) && new string[] { "baseglobe", "atlasil" }.Contains(dataName.ToLower()))
                {
                    //pick the other tag of the 2 specific values
                    var fromTag = dataName.ToLower() == "baseglobe" ? "BaseGlobe" : "AtlasIL";
                    var toTag = fromTag == "BaseGlobe" ? "AtlasIL" : "BaseGlobe";

                    //get all layers with requested tag by providing filter
                    var layers = CatalogAPI.Instance.GetLayers(null, null, $"Tags = {toTag}", null, 0, 0, Settings.SiteFieldsTranslate, null, null, false, null, null, null, "");

                    //update the layers accesses

                    //get active access to all layers for current site
                    var sa = await CatalogAPI.Instance.GetLayerAccessesAsync(layers.Select(x => x.Id).ToList(), catalogSite.Id);
                    var accesses = sa;

                    //collect the layers with no access
                    List<LayerAccess> noAccessToLayers = new List<LayerAccess>();
                    foreach (var layer in layers)
                    {
                        if (!accesses.Any(x => x.Layer.Id == layer.Id && x.Access.GetAccess() == AccessTypeEnum.View && x.Site != null && x.Site.Id == catalogSite.Id))
                        {
                            noAccessToLayers.Add(new LayerAccess()
                            {
                                Layer = layer,
                                Access = new AccessType() { Id = (long)AccessTypeEnum.View },
                                Site = catalogSite,
                            });
                        }
                    }

                    //update layers
                    CatalogAPI.Instance.UpdateLayers(layers, false);
                    await CatalogAPI.Instance.AddLayersAccessesAsync(noAccessToLayers);
                }

                var success = new
                {
                    Result = SGResultType.Success.ToString()
                };

                result = JObject.FromObject(success).ToString();
            }
            catch (Exception ex)
            {
                var rs = new
                {
                    Result = "Fail",
                    Message = Logger.ParseException(ex)
                };

                result = JObject.FromObject(rs).ToString();
            }

            await context.Response.WriteAsync(result);
        }

        /// <summary>
        /// check if the email or site exist on server, in case it doesn't - craete them, and return SITEID, VIEWERTOKEN, USERNAME and ENCRYPTED PASSWORD
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static async Task SignUpUser(HttpContext context)
        {
            context.Response.ContentType = "application/json";
            string result = null;

            try
            {
                // validation
                ValidateUserDataHeader(context);

                string siteName = (string)context.Request.Query["sitename"];
                string email = (string)context.Request.Query["email"];
                string strExpirationDT = (string)context.Request.Query["expirationdt"];
                string strMaxStorage = (String)context.Request.Query["maxstorage"];
                string strMaxConcurrent = (String)context.Request.Query["maxconcurrent"];

                string dataName = (String)context.Request.Query["dataname"];
                string isUserActive = (String)context.Request.Query["isuseractive"];
                bool activeUser = (isUserActive?.ToLower() ?? "false") == "true";

                bool tefPlusAllowed = context.Request.Query["istefplusallowed"].ToString().ToLower() == "true";
                bool isPublicProjectAllowedAllowed = context.Request.Query["ispublicprojectallowed"].ToString().ToLower() == "true";

                if (SFSSettings.Instance.Sites[siteName.ToLower()] == null)
                {
                    // try check if name is valid sitename, starts with letter and doesn't match any reserved words
                    if (System.Text.RegularExpressions.Regex.IsMatch(siteName, "^[a-zA-Z][a-zA-Z0-9]{0,19}$") == false || Settings.SiteReservedWords.Contains(siteName.ToLower()))
                    {
                        var noResult = new
                        {
                            Result = "Fail",
                            Message = "Illegal site name"
                        };
                        result = JObject.FromObject(noResult).ToString();
                        await context.Response.WriteAsync(result);
                        return;
                    }
                }

                // validate input AS EMAIL
                if (email.Length > 50)
                {
                    // validate input AS EMAIL
                    var noResult = new
                    {
                        Result = "Fail",
                        Message = "Illegal email length"
                    };
                    result = JObject.FromObject(noResult).ToString();
                    await context.Response.WriteAsync(result);
                    return;
                }

                //try parsing input AS EXPIRATION DATE
                DateTime expirationDT;
                if (DateTime.TryParseExact(strExpirationDT, DATETIME_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out expirationDT) == false)
                {
                    var noResult = new
                    {
                        Result = "Fail",
                        Message = "Cannot parse expliration date"
                    };
                    result = JObject.FromObject(noResult).ToString();
                    await context.Response.WriteAsync(result);
                    return;
                }

                //try parsing input AS MAX STORAGE
                double maxStorage = 0;
                if (double.TryParse(strMaxStorage, out maxStorage) == false)
                {
                    var noResult = new
                    {
                        Result = "Fail",
                        Message = "Cannot parse max storage"
                    };
                    result = JObject.FromObject(noResult).ToString();
                    await context.Response.WriteAsync(result);
                    return;
                }

                //try parsing input AS MAX CONCURRENT
                double maxConcurrent = 0;
                if (double.TryParse(strMaxConcurrent, out maxConcurrent) == false)
                {
                    var noResult = new
                    {
                        Result = "Fail",
                        Message = "Cannot parse max concurrent"
                    };
                    result = JObject.FromObject(noResult).ToString();
                    await context.Response.WriteAsync(result);
                    return;
                }

                CatalogSite site = null;

                //if the site is not already exist on server
                if (SFSSettings.Instance.Sites[siteName.ToLower()] == null)
                {
                    //create a new site
                    site = new CatalogSite();
                    site.Name = siteName;
                    site.IsActive = true;
                    site.ExpireDate = expirationDT;
                    site.LimitStorageFlag = true;
                    site.LimitStorageValueMB = (long)maxStorage;
                    site.LimitSessionsFlag = true;
                    site.LimitSessionsValue = (long)maxConcurrent;
                    site.IsTefPlusAllowed = tefPlusAllowed;
                    site.IsPublicProjectAllowed = isPublicProjectAllowedAllowed;

                    //update catalog with the new site
                    CatalogAPI.Instance.AddSite(site);

                    //init the site
                    SFSSettings.Instance.InitNewSite(site);
                }

                //get server site form settings
                ServerSite serverSite = SFSSettings.Instance.GetServerSite(siteName);

                //the user name and pass that should be returned to the caller
                string usernameForResponse = "";
                string passwordForResponse = "";

                //check if there is a user that exist as an admin or sg user
                bool isAdminUser = SFSSettings.Instance.GetAdminUser(email) != null ? true : false;

                //if user already exist as admin user
                if (isAdminUser)
                {
                    //the user with same name exist as admin user
                    CatalogUser adminUser = CatalogAPI.Instance.GetUsers(site: null).Where(x => x.Site.Id == serverSite.CatalogItem.Id).First();

                    //update response data
                    usernameForResponse = adminUser.Username;
                }
                else
                {
                    //create a new sg user and return the data
                    CatalogUser sgUser = new CatalogUser();
                    sgUser.Username = email;
                    sgUser.Site = serverSite.CatalogItem;
                    sgUser.IsActive = activeUser;
                    sgUser.IsSGCloudUser = true;
                    sgUser.DisplayName = email;
                    sgUser.Permission.SetType(UserPermissionType.Publisher);
                    sgUser._Group = CatalogAPI.Instance.GetGroups(serverSite.CatalogItem)[0];
                    string password = CatalogUser.GenerateNewPassword();
                    sgUser.SetNewPassword(password);

                    //add the new user
                    CatalogAPI.Instance.AddUser(sgUser);

                    //set data for response
                    usernameForResponse = email;
                    passwordForResponse = EncryptString(password);
                }

                //get user named viewer 
                CatalogUser viewerUser = CatalogAPI.Instance.GetUser(serverSite.CatalogItem, "viewer", null);

                //if viewer user not found
                if (viewerUser == null)
                {
                    //create viewer user with view only mode
                    viewerUser = new CatalogUser();
                    viewerUser.Username = "viewer";
                    viewerUser.Site = serverSite.CatalogItem;
                    viewerUser.IsActive = true;
                    viewerUser.IsSGCloudUser = false;
                    viewerUser.DisplayName = serverSite.CatalogItem.Name + " Viewer";
                    //add password, but we need to create a token for embed mode of URL
                    viewerUser.SetNewPassword(CatalogUser.GenerateNewPassword());
                    viewerUser.Permission.SetType(UserPermissionType.Viewer);
                    viewerUser._Group = CatalogAPI.Instance.GetGroups(serverSite.CatalogItem)[0];

                    //update viewer token
                    string newToken = CatalogAPI.Instance.GenerateAccessToken();
                    if (!string.IsNullOrEmpty(newToken))
                    {
                        viewerUser.AccessTokenKey = newToken;
                    }

                    //create user
                    CatalogAPI.Instance.AddUser(viewerUser);
                }

                //if there was a requst to update the layers group
                if (!string.IsNullOrEmpty(dataName))
                {
                    //get all layers with requested tag by providing filter
                    var layers = CatalogAPI.Instance.GetLayers(null, null, $"Tags = {dataName}", null, 0, 0, Settings.SiteFieldsTranslate, null, null, false, null, null, null, "");

                    //update the layers accesses

                    //get active access to all layers for current site
                    var sa = await CatalogAPI.Instance.GetLayerAccessesAsync(layers.Select(x => x.Id).ToList(), serverSite.CatalogItem.Id);
                    var accesses = sa;

                    //collect the layers with no access
                    List<LayerAccess> noAccessToLayers = new List<LayerAccess>();
                    foreach (var layer in layers)
                    {
                        if (!accesses.Any(x => x.Layer.Id == layer.Id && x.Access.GetAccess() == AccessTypeEnum.View && x.Site != null && x.Site.Id == serverSite.CatalogItem.Id))
                        {
                            noAccessToLayers.Add(new LayerAccess()
                            {
                                Layer = layer,
                                Access = new AccessType() { Id = (long)AccessTypeEnum.View },
                                Site = serverSite.CatalogItem,
                            });
                        }
                    }

                    //update layers
                    CatalogAPI.Instance.UpdateLayers(layers, false);
                    await CatalogAPI.Instance.AddLayersAccessesAsync(noAccessToLayers);
                }

                //create response data
                var rs = new
                {
                    Result = SGResultType.Success.ToString(),
                    SiteId = serverSite.CatalogItem.Id.ToString(),
                    ViewerToken = viewerUser?.AccessTokenKey,
                    Username = usernameForResponse,
                    EncryptedPassword = passwordForResponse
                };
                result = JObject.FromObject(rs).ToString();
            }
            catch (Exception ex)
            {
                var rs = new
                {
                    Result = "Fail",
                    Message = Logger.ParseException(ex)
                };

                result = JObject.FromObject(rs).ToString();
            }

            await context.Response.WriteAsync(result);
        }


        /// <summary>
        /// create presentation object from given site object
        /// </summary>
        /// <param name="catalogSite"></param>
        /// <returns></returns>
        private static object GetSiteObject(CatalogSite catalogSite)
        {
            string siteName = catalogSite.Name;
            DateTime expiration = catalogSite.ExpireDate;
            long currentSessions = 0;

            ConcurrentUsersManager.CurrentClusterTotalSessionsPerSite.TryGetValue(catalogSite.Id.ToString(), out ConcurrentDictionary<string, byte> sessions);
            if (sessions != null)
                currentSessions = sessions.Count;

            long maxConcurrent = catalogSite.LimitSessionsFlag ? catalogSite.LimitSessionsValue : -1;
            long remainingConcurrent = catalogSite.LimitSessionsFlag ? maxConcurrent - GetSiteCurrentSessions(catalogSite) : -1;

            long currentStorage = CatalogAPI.Instance.GetSiteTotalStorageSize(catalogSite);
            string currentStorageStr = Methods.CalcFileSizeSuffix(currentStorage, false);

            // MB convert to byte
            long maxStorageByte = catalogSite.LimitStorageFlag ? catalogSite.LimitStorageValueMB * 1024 * 1024 : 0;
            string maxStorageStr = Methods.CalcFileSizeSuffix(maxStorageByte, false);

            long remainingStorageByte = (maxStorageByte == 0 ? 0 : Math.Max(0, maxStorageByte - currentStorage));
            string remainingStorageStr = "";
            if (remainingStorageByte > 0)
            {
                remainingStorageStr = Methods.CalcFileSizeSuffix(remainingStorageByte, false);
            }

            // return the token for user "viewer", if not viewer - we use the first valid token available
            string token = "";

            var tokensList = CatalogAPI.Instance.GetUsersWithTokens(catalogSite);
            if (tokensList.Count > 0)
            {
                var viewerTokenUser = tokensList.Where(x => !string.IsNullOrEmpty(x.AccessTokenKey) && x.Username.ToLower() == "viewer").FirstOrDefault();
                if (viewerTokenUser != null)
                    token = viewerTokenUser.AccessTokenKey;

                if (string.IsNullOrEmpty(token))
                    token = tokensList.Where(x => !string.IsNullOrEmpty(x.AccessTokenKey)).FirstOrDefault()?.AccessTokenKey ?? "";
            }

            // generate data
            return new
            {
                SiteName = siteName,
                ExpireDate = expiration,
                CurrentSessions = currentSessions,
                MaxConcurrent = maxConcurrent,
                RemainingConcurrent = remainingConcurrent,
                CurrentStorageUsage = currentStorage,
                CurrentStorageUsageStr = currentStorageStr,
                MaxStorageByte = maxStorageByte,
                MaxStorageByteStr = maxStorageStr,
                RemainingStorageByte = remainingStorageByte,
                RemainingStorageByteStr = remainingStorageStr,
                Token = token,
                IsActive = catalogSite.IsActive.ToString(),
                IsTefPlusAllowed = catalogSite.IsTefPlusAllowed.ToString(),
                IsPublicProjectAllowed = catalogSite.IsPublicProjectAllowed.ToString()
            };
        }

        /// <summary>
        /// Gets the total sessions mount for requested site
        /// </summary>
        /// <param name="catalogSite"></param>
        private static long GetSiteCurrentSessions(CatalogSite catalogSite)
        {
            if(catalogSite == null)
                return 0;

            try
            {
                return SFSSettings.Instance.GetCurrentSiteActiveUsers(catalogSite.Id);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format(Localization.L._("SGCloud_GetCurrentSiteActiveUsers_Failure"), catalogSite.Name, catalogSite.Id), ex);
                return 0;
            }
        }

        /// <summary>
        /// Decrypts the given string and returns it as Json object
        /// </summary>
        /// <param name="tokenString"></param>
        /// <returns></returns>
        private static JObject DecryptedString(string tokenString)
        {
            if (string.IsNullOrEmpty(tokenString))
                return null;

            //decrypt the string
            string json = AesCryptoServiceEncrypt.DecryptString(tokenString, SGServerInit.CLOUD_ENCRYPTION_KEY, SGServerInit.CLOUD_ENCRYPTION_IV);

            //Convert it to JObject
            JObject decryptedToken = JObject.Parse(json);

            return decryptedToken;
        }

        /// <summary>
        /// Encrypts a given string. 
        /// </summary>
        /// <param name="input">input to encrypt</param>
        /// <returns>A string represents the encrypted content</returns>
        private static string EncryptString(string input)
        {
            if (string.IsNullOrEmpty(input))
                return null;

            string ret = AesCryptoServiceEncrypt.EncryptString(input, SGServerInit.CLOUD_ENCRYPTION_KEY, SGServerInit.CLOUD_ENCRYPTION_IV);
            return ret;
        }

        /// <summary>
        /// check if the given Tamper header is valid (validator as enryption key and is not more than half minute away form UTC NOW)
        /// </summary>
        /// <param name="context"></param>
        private static void ValidateUserDataHeader(HttpContext context)
        {
            //get tamper header string
            string tamperHeader = (string)context.Request.Headers["UserData"];
            if (tamperHeader == null)
                throw new Exception("Cannot validate UserData");

            //parse the token
            var dest = DecryptedString(tamperHeader);
            var time = DateTime.Parse((dest["time"]).ToString());

            //time difference
            var diff = DateTime.UtcNow - time;

            //validate time difference
            if (Math.Abs(diff.TotalMinutes) > 0.5)
                throw new Exception("Cannot validate UserData: time");
        }
    }
}
