/*
 * Manages users, groups and sites in the catalog for one HTTP request, and turns catalog entities
 * into the UserDetails, GroupDetails and SiteDetails shapes returned to callers. Name lookups for
 * users and groups are scoped to CurrentSiteContext. The constructor takes that site from the
 * request, SetSiteContext can replace it, and RemoveSite swaps it while its groups are removed.
 * The add/update methods share one pattern: validate the name, load or create the entity, work out
 * whether anything differs before changing it, apply each supplied value, then add a transient
 * entity or update an existing one only when something changed. Writes and several reads hold one
 * static lock shared by every instance, while the membership methods and the group and site
 * readers run without it. Conversion methods nest, so a site's details hold its groups and each
 * group's details hold its users.
 */
using Catalog.Model;
using SG;
using LanriDor.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http.Features;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Catalog;
using IxvaTo.Common;
using IxvaTo.Common.Localization;

namespace LanriDor.Settings
{
    /// <summary>
    /// Each instance holds per-request state, namely the HttpContext and the chosen site, so an
    /// instance belongs to the request that built it, while the lock below is shared by all
    /// instances.
    /// </summary>
    public class SGHelper : ISGHelper
    {
        /// <summary>
        /// Static, so every SGHelper in the process shares it, and a call on another instance waits
        /// here. Monitor locks are re-entrant on the same thread, which lets RemoveSite call
        /// RemoveGroup while already holding this lock.
        /// </summary>
        private static object o_Locker = new object();
        public HttpContext Context { get; private set; }
        /// <summary>
        /// Its CatalogItem scopes every user and group lookup by name; SiteName, SiteExpireDate and
        /// IsSiteActive read it too, so they follow SetSiteContext.
        /// </summary>
        private ServerSite CurrentSiteContext { get; set; }

        public SGHelper(HttpContext context)
        {
            Context = context;
            
            // Resolved once from the request; later calls use this site until SetSiteContext or
            // RemoveSite changes it.
            CurrentSiteContext = SFSSettings.Instance.GetCurrentServerSite(Context);
        }

        public string ExternalValue { get; set; }

        public bool IsManagerAccess { get; set; }
        public string InputUsername { get; set; }
        public string InputPassword { get; set; }

        public string SiteName
        {
            get
            {
                return CurrentSiteContext.Name;
            }
        }

        public DateTime SiteExpireDate
        {
            get
            {
                return CurrentSiteContext.ExpireDate;
            }
        }

        public Boolean IsSiteActive
        {
            get
            {
                return CurrentSiteContext.IsActive;
            }
        }

        public UserDetails GetUser(string username)
        {
            // An unknown name returns null instead of throwing, unlike the membership methods
            // further down.
            lock (o_Locker)
            {
                var us = CatalogAPI.Instance.GetUser(CurrentSiteContext.CatalogItem, username);
                if (us == null)
                    return null;

                return GetUserObject(us);
            }
        }

        public List<UserDetails> GetUserByString1(string str, bool isContained)
        {
            lock (o_Locker)
            {
                // Differs from GetUserByString2 only in the 1 passed here; str and isContained go
                // to the catalog unchanged, and each match is converted with GetUserObject.
                var us = CatalogAPI.Instance.GetUserByString(CurrentSiteContext.CatalogItem, 1, str, isContained);

                List<UserDetails> ul = new List<UserDetails>();
                foreach (CatalogUser u in us)
                    ul.Add(GetUserObject(u));

                return ul;
            }
        }

        public List<UserDetails> GetUserByString2(string str, bool isContained)
        {
            lock (o_Locker)
            {
                // Same as GetUserByString1, with 2 as the selector.
                var us = CatalogAPI.Instance.GetUserByString(CurrentSiteContext.CatalogItem, 2, str, isContained);

                List<UserDetails> ul = new List<UserDetails>();
                foreach (CatalogUser u in us)
                    ul.Add(GetUserObject(u));

                return ul;
            }
        }

        /// <summary>
        /// Copies a catalog user into the flat UserDetails shape; u.Site and u.Permission are
        /// dereferenced, so both must be set, which AddUpdateUser does for new users before it
        /// calls this.
        /// </summary>
        public UserDetails GetUserObject(CatalogUser u)
        {
            UserDetails ud = new UserDetails();
            ud.Username = u.Username;
            ud.GroupName = u.GroupName;
            ud.SiteName = u.Site.Name;
            ud.ExpireDate = u.ExpireDate;
            ud.IsActive = u.IsActive;
            // The permission enum is cast by its numeric value, so SGPermissionType and
            // UserPermissionType must keep matching numbers; AddUpdateUser casts in the other
            // direction.
            ud.PermissionType = (SGPermissionType)u.Permission.GetPermissionType();
            ud.String1 = u.String1;
            ud.String2 = u.String2;
            ud.DisplayName = u.DisplayName;
            // Flags are returned as lowercase text, "true" or "false", rather than as bool.
            ud.IsStorageLimit = u.LimitStorageFlag.ToString().ToLower();
            // The stored megabytes are divided by 1024 before formatting, so 2048 MB is reported
            // as "2", a different unit from the MB value AddUpdateUser accepts.
            ud.StorageLimit = (u.LimitStorageValueMB / 1024).ToString();
            ud.IsSessionsLimit = u.LimitSessionsFlag.ToString().ToLower();
            ud.SessionsLimit = u.LimitSessionsValue.ToString();
            return ud;
        }

        // Adds/Updates user under group provided in groupName.
        //   groupName - (optional) group name under which user is grouped into
        //   username - user name
        //   permissionType - (optional) permission to use in data population. NONE, ADMIN, READ, PUBLISH, PUBLISH_NO_SECURITY. REMOVE, UNWATCH. QUERY, WRITE
        //   string1 - (optional) disk username
        //   string2 - (optional) disk password
        //   expireDate - (optional) account expire date
        //   isActive - (optional) true if account is active, false otherwise
        //   displayName - (optional) display name
        //   isStorageLimit - (optional) if storage limit enabled for account
        //   storageLimit - (optional) storage limit (in MB)
        //   isSessionsLimit - (optional) if concurrency limit enabled for account
        //   sessionsLimit - (optional) concurrency limit (# of sessions)
        //   allowNotifications - (optional) control of notification enabled for account
        //   newPassword - (optional) Set a new password for the user
        //   changeRequire - (optional) Force user to change password at login
        //   sgCloudUser - (optional) bootstrap the user as SGCloud user
        //   createAccessToken - (optional) Generate access token for user (Analytics SDK)
        public UserDetails AddUpdateUser(string groupName, string username, SGPermissionType? permissionType, string string1, string string2, DateTime? expireDate = null, bool? isActive = true, string displayName = null, Boolean? isStorageLimit = null, long? storageLimit = null, Boolean? isSessionsLimit = null, long? sessionsLimit = null, Boolean? allowNotifications = null, string newPassword = null, Boolean? changeRequire = null, Boolean? sgCloudUser = null, Boolean? createAccessToken = null)
        {
            // The whole lookup, compare and save for one user runs under the shared lock, so it
            // cannot interleave with another add or update on this or any other instance.
            lock (o_Locker)
            {
                // The group with the lowest Id is the fallback for a new user given no group.
                // First throws if the site has no groups, and this runs even when the user already
                // exists.
                string defaultGroupName = CatalogAPI.Instance.GetGroups(CurrentSiteContext.CatalogItem).OrderBy(x => x.Id).First().Name;
                //Username validation
                if (!System.Text.RegularExpressions.Regex.IsMatch(username ?? "", @"^.{1,50}$"))
                    throw new Exception("A Username cannot exceed 50 characters.");
                // Both checks turn null into an empty string, which fails the length check, so a
                // null or empty username throws. The allowed characters are word characters, dot,
                // @, hyphen, apostrophe, parentheses, comma and space, so "j.doe@x" passes and
                // "a/b" fails.
                if (!System.Text.RegularExpressions.Regex.IsMatch(username ?? "", @"^[\w\.@\-\'\(\)\, ]+$"))
                    throw new Exception("The user name may contain only letters and numbers.");

                // Null means the name is new on this site, so the user is built in memory; nothing
                // is saved until the IsTransient check at the end.
                CatalogUser catalogUser = CatalogAPI.Instance.GetUser(CurrentSiteContext.CatalogItem, username);

                if (catalogUser == null)
                {
                    try
                    {
                        catalogUser = new CatalogUser();
                        catalogUser.Username = username;
                        // Starts true even when isActive is false; the supplied value is applied
                        // further down.
                        catalogUser.IsActive = true;
                        // A new user starts with the lowest permission; a given permission type replaces it.
                        catalogUser.Permission = new UserPermission(UserPermissionType.Viewer);
                        // Set the group. If no group name is given, use default group.
                        SetGroupByName(catalogUser, groupName, defaultGroupName);
                        // Site must be set before GetUserObject runs at the end, because it reads
                        // u.Site.Name.
                        catalogUser.Site = CurrentSiteContext.CatalogItem;
                    }
                    catch (Exception ex)
                    {
                        // Rethrows with only the message, so the caller gets the text, for example
                        // the missing-group error from SetGroupByName, as a plain Exception.
                        throw new Exception(ex.Message);
                    }
                }

                // Worked out before any field is assigned, because the comparison needs the stored
                // values; after the assignments every check would match.
                bool mustUpdate = true;

                // A null optional argument counts as unchanged, while string1 and string2 always
                // take part because they are always written. A non-null newPassword, any
                // changeRequire, or a true createAccessToken forces a save. For a new user the
                // result is ignored, since the transient branch adds it regardless.
                if ((permissionType == null || (int)catalogUser.Permission.GetPermissionType() == (int)permissionType.Value) &&
                        catalogUser.String1 == string1 && catalogUser.String2 == string2 &&
                        (expireDate == null || catalogUser.ExpireDate == expireDate) && (isActive == null || catalogUser.IsActive == isActive) &&
                        (displayName == null || catalogUser.DisplayName == displayName) && (string.IsNullOrEmpty(groupName) || catalogUser.GroupName.ToLower() == groupName.ToLower()) &&
                        (isStorageLimit == null || catalogUser.LimitStorageFlag == isStorageLimit) && (isSessionsLimit == null || catalogUser.LimitSessionsFlag == isSessionsLimit) &&
                        (storageLimit == null || catalogUser.LimitStorageValueMB == storageLimit) && (sessionsLimit == null || catalogUser.LimitSessionsValue == sessionsLimit) &&
                        (allowNotifications == null || catalogUser.AllowNotifications == allowNotifications) &&
                        (sgCloudUser == null || catalogUser.IsSGCloudUser == sgCloudUser) &&
                        newPassword == null && changeRequire == null && (createAccessToken == null || createAccessToken == false))
                {
                    mustUpdate = false;
                }

                if (permissionType != null)
                    catalogUser.Permission.SetType((UserPermissionType)permissionType);

                // Assigned without a null check, so passing null clears the stored value.
                catalogUser.String1 = string1;
                catalogUser.String2 = string2;

                if (expireDate != null)
                    catalogUser.ExpireDate = (DateTime)expireDate;

                if (isActive != null)
                    catalogUser.IsActive = (Boolean)isActive;

                if (displayName != null)
                    catalogUser.DisplayName = displayName;

                // The comparison ignores case, so "Sales" against a stored "sales" keeps the
                // group. No default name is passed, so a non-empty name must name an existing
                // group or SetGroupByName throws.
                if (!string.IsNullOrEmpty(groupName) && catalogUser.GroupName.ToLower() != groupName.ToLower())
                {
                    // Set the group by its name.
                    SetGroupByName(catalogUser, groupName);
                }

                if (isStorageLimit != null)
                {
                    // The limit value is stored only when the flag is true in the same call. A
                    // storageLimit sent with isStorageLimit null or false is not written, and
                    // turning the flag off keeps the old value.
                    catalogUser.LimitStorageFlag = (Boolean)isStorageLimit;
                    if (storageLimit != null && (Boolean)isStorageLimit)
                        catalogUser.LimitStorageValueMB = (long)storageLimit;
                }

                if (isSessionsLimit != null)
                {
                    // Same rule as the storage limit: the session count is written only when
                    // isSessionsLimit is true.
                    catalogUser.LimitSessionsFlag = (Boolean)isSessionsLimit;
                    if (sessionsLimit != null && (Boolean)isSessionsLimit)
                        catalogUser.LimitSessionsValue = (long)sessionsLimit;
                }

                if (allowNotifications != null)
                {
                    catalogUser.AllowNotifications = (Boolean)allowNotifications;
                }

                // User password change
                if (newPassword != null)
                {
                    // Any non-null value, including an empty string, is applied, and it has
                    // already forced mustUpdate.
                    catalogUser.SetNewPassword(newPassword);
                }

                if (sgCloudUser != null)
                    catalogUser.IsSGCloudUser = (Boolean)sgCloudUser;

                if (changeRequire != null)
                    catalogUser.PasswordChangeRequired = (Boolean)changeRequire;

                // Generate access token for a user that has none.
                if (createAccessToken != null && createAccessToken == true && string.IsNullOrEmpty(catalogUser.AccessTokenKey))
                {
                    // Accounts can only have an access tokens for BuildManager accounts
                    if (catalogUser.Permission.GetPermissionType() == UserPermissionType.SiteAdmin)
                    { 
                        // Uses the site from the request, not CurrentSiteContext, so a
                        // SetSiteContext override does not change which site the caller's admin
                        // rights are checked against.
                        ServerSite currentSite = SFSSettings.Instance.GetCurrentServerSite(Context);
                        User sgUser = SFSSettings.Instance.GetSGUser(Context);
                        // A token is generated only when the target user is a SiteAdmin and the
                        // calling user may perform admin actions on that site. Otherwise the
                        // request is dropped without error, though it has already set mustUpdate.
                        if (sgUser.IsUserAllowedAdminActions(currentSite))
                        {
                            catalogUser.AccessTokenKey = CatalogAPI.Instance.GenerateAccessToken();
                        }
                    }
                }

                // IsTransient tells never-saved users from loaded ones, so a new user is added
                // even when mustUpdate is false.
                if (catalogUser.IsTransient()) // Creating new user
                {
                    CatalogAPI.Instance.AddUser(catalogUser);
                }
                else if (mustUpdate)
                {
                    CatalogAPI.Instance.UpdateUser(catalogUser);
                }

                // The returned details are built from the in-memory entity after the add or update
                // call.
                return GetUserObject(catalogUser);
            }//end lock
        }


        public void RemoveUser(string username)
        {
            lock (o_Locker)
            {
                // An unknown username returns without error.
                var user = CatalogAPI.Instance.GetUser(CurrentSiteContext.CatalogItem, username);

                if (user == null)
                    return;

                // The catalog decides what counts as the last super admin; the check runs before
                // RemoveUser, so this method does not remove that user.
                if (CatalogAPI.Instance.IsLastSuperAdminUser(user))
                    throw new Exception("Cannot remove last administrator");

                CatalogAPI.Instance.RemoveUser(user.Id);
            }
        }

        public List<GroupDetails> GetGroups()
        {
            // Runs without the lock and reads the groups of CurrentSiteContext. Each group is
            // expanded with its users, so the call costs one user query per group.
            var cg = CatalogAPI.Instance.GetGroups(CurrentSiteContext.CatalogItem);

            List<GroupDetails> gl = new List<GroupDetails>();

            foreach (var group in cg)
            {
                var gd = GetGroupObject(group);
                gl.Add(gd);
            }

            return gl;
        }


        public GroupDetails GetGroup(string groupName)
        {
            // Returns null for an unknown name.
            var catalogGroup = CatalogAPI.Instance.GetGroup(CurrentSiteContext.CatalogItem, groupName);
            
            if (catalogGroup == null)
                return null;

            return GetGroupObject(catalogGroup);
        }

        public GroupDetails GetGroupObject(CatalogGroup g)
        {
            var cul = new List<UserDetails>();
            var site = g.Site;
            // The filter is a query string on _Group.Id, the primary group field that
            // SetGroupByName sets; extra memberships kept in GroupsMembership are not part of this
            // filter.
            var us = CatalogAPI.Instance.GetUsers(site, null, "_Group.Id = " + g.Id.ToString());
            
            foreach (CatalogUser u in us)
            {
                UserDetails ud = GetUserObject(u);
                cul.Add(ud);
            }

            GroupDetails gd = new GroupDetails();
            gd.Id = g.Id;
            gd.Name = g.Name;
            gd.Description = g.Description;
            gd.SiteName = site.Name;
            gd.DataSourceName = g.DataSourceName;
            gd.ExpireDate = g.ExpireDate;
            gd.IsActive = g.IsActive;
            gd.IsStorageLimit = g.LimitStorageFlag.ToString().ToLower();
            // Same MB-to-1024 conversion as GetUserObject: 5120 becomes "5".
            gd.StorageLimit = (g.LimitStorageValueMB / 1024).ToString();
            gd.IsSessionsLimit = g.LimitSessionsFlag.ToString().ToLower();
            gd.SessionsLimit = g.LimitSessionsValue.ToString();
            gd.Users = cul;
            return gd;
        }

        // Adds/Updates group.
        //   groupName - group name
        //   defaultUploadsDataSource - (optional) default location where uploaded datasets will be placed
        //   expireDate - (optional) group expire date
        //   isActive - (optional) true if group is active, false otherwise
        //   desc - (optional) group description
        //   isStorageLimit - (optional) if storage limit is enabled for group
        //   storageLimit - (optional) storage limit (in MB)
        //   isSessionsLimit - (optional) is concurrency limit is enabled for group
        //   sessionsLimit - (optional) concurrency limit (# of sessions)
        public GroupDetails AddUpdateGroup(string groupName, string defaultUploadsDataSource = null, DateTime? expireDate = null, bool? isActive = true, string desc = null, Boolean? isStorageLimit = null, long? storageLimit = null, Boolean? isSessionsLimit = null, long? sessionsLimit = null)
        {
            // Takes the same lock as the user methods, so group and user changes do not
            // interleave.
            lock (o_Locker)
            {
                //Group name validation
                if (!System.Text.RegularExpressions.Regex.IsMatch(groupName ?? "", @"^.{1,50}$"))
                    throw new Exception("A group name cannot exceed 50 characters.");
                // Same length and character rules as usernames; a null or empty name fails the
                // first check.
                if (!System.Text.RegularExpressions.Regex.IsMatch(groupName ?? "", @"^[\w\.@\-\'\(\)\, ]+$"))
                    throw new Exception("The group name may contain only letters and numbers.");

                // The lookup is scoped to CurrentSiteContext, so a name that exists only on
                // another site creates a new group here.
                var catalogGroup = CatalogAPI.Instance.GetGroup(CurrentSiteContext.CatalogItem, groupName);
                if (catalogGroup == null)
                {
                    catalogGroup = new CatalogGroup();
                    catalogGroup.Name = groupName;
                    catalogGroup.Site = CurrentSiteContext.CatalogItem;
                    catalogGroup.IsActive = true;
                    // A new group gets the SG_Upload data source with the lowest Id; First throws
                    // when the site has none.
                    catalogGroup._DataSource = GetDefaultDataSourceForUpload(CurrentSiteContext.CatalogItem);
                }

                // True only when a name is given and it differs after trimming and lowercasing, so
                // " Uploads" and "uploads" count as equal and no data source lookup happens.
                Boolean isDefaultDataSourceNotEqual = !string.IsNullOrEmpty(defaultUploadsDataSource) && catalogGroup.DataSourceName.Trim().ToLower() != defaultUploadsDataSource.Trim().ToLower();

                Boolean mustUpdate = true;
                // As in AddUpdateUser, this is worked out before any change, and a null argument
                // counts as unchanged.
                if (isDefaultDataSourceNotEqual == false && (desc == null || catalogGroup.Description == desc) &&
                        (expireDate == null || catalogGroup.ExpireDate == expireDate) && (isActive == null || catalogGroup.IsActive == isActive) && (isStorageLimit == null || catalogGroup.LimitStorageFlag == isStorageLimit) && (isSessionsLimit == null || catalogGroup.LimitSessionsFlag == isSessionsLimit))
                {
                    mustUpdate = false;
                }

                if (isDefaultDataSourceNotEqual)
                {
                    // Only SG_Upload data sources of the current site qualify, matched by the same
                    // trimmed, lowercased name; the first match wins.
                    var ds = CatalogAPI.Instance.GetDataSources(CurrentSiteContext.CatalogItem).Where(x => x.DataSourceType == CatalogDataSourceType.SG_Upload && x.Name.Trim().ToLower() == defaultUploadsDataSource.Trim().ToLower()).FirstOrDefault();
                    if (ds == null)
                    {
                        // The message text comes from a localized resource, with the requested
                        // name filled in.
                        throw new Exception(string.Format(Localization.L._("SGHelper_DataSourceNotFound"), defaultUploadsDataSource));
                    }
                    catalogGroup._DataSource = ds;
                }

                if (expireDate != null)
                    catalogGroup.ExpireDate = (DateTime)expireDate;

                if (isActive != null)
                    catalogGroup.IsActive = (Boolean)isActive;

                if (desc != null)
                    catalogGroup.Description = desc;

                if (isStorageLimit != null)
                {
                    catalogGroup.LimitStorageFlag = (Boolean)isStorageLimit;
                    if (storageLimit != null && (Boolean)isStorageLimit)
                        catalogGroup.LimitStorageValueMB = (long)storageLimit;
                }

                if (isSessionsLimit != null)
                {
                    catalogGroup.LimitSessionsFlag = (Boolean)isSessionsLimit;
                    if (sessionsLimit != null && (Boolean)isSessionsLimit)
                        catalogGroup.LimitSessionsValue = (long)sessionsLimit;
                }

                // A new group is added even when mustUpdate is false.
                if (catalogGroup.IsTransient()) // Creating new group
                {
                    CatalogAPI.Instance.AddGroup(catalogGroup);
                }
                else if (mustUpdate)
                {
                    CatalogAPI.Instance.UpdateGroup(catalogGroup);
                }

                // The returned details include the group's users through a fresh catalog query.
                return GetGroupObject(catalogGroup);
            }//end lock
        }

        private CatalogDataSource GetDefaultDataSourceForUpload(CatalogSite site)
        {
            // Used for new groups: returns the lowest-Id SG_Upload data source of the given site,
            // and First throws when the site has none.
            return CatalogAPI.Instance.GetDataSources(site).Where(x => x.DataSourceType == CatalogDataSourceType.SG_Upload).OrderBy(x => x.Id).First();
        }

        public void RemoveGroup(string groupName)
        {
            lock (o_Locker)
            {
                var group = CatalogAPI.Instance.GetGroup(CurrentSiteContext.CatalogItem, groupName);

                if (group == null)
                    return;

                // The group-level last-admin check runs before any user is removed, so a group
                // that fails it is left untouched.
                if (CatalogAPI.Instance.IsGroupContainLastAdmin(group))
                    throw new Exception("Cannot remove group which contains last adminstrator");

                // Members are fetched by group and removed one by one, and the group goes last. If
                // a user check throws partway through, the users already processed stay removed
                // and the group remains.
                var userNames = CatalogAPI.Instance.GetUsers(CurrentSiteContext.CatalogItem, group);

                foreach (var user in userNames)
                {
                    if (CatalogAPI.Instance.IsLastSuperAdminUser(user))
                        throw new Exception("Cannot remove last administrator");

                    CatalogAPI.Instance.RemoveUser(user.Id);
                }

                CatalogAPI.Instance.RemoveGroup(group.Id);
            }
        }
        public List<SiteDetails> GetSites()
        {
            // Lists every catalog site regardless of CurrentSiteContext, each expanded with its
            // groups and their users.
            var cs = CatalogAPI.Instance.GetSites();

            List<SiteDetails> sl = new List<SiteDetails>();

            foreach (CatalogSite group in cs)
            {
                SiteDetails sd = GetSiteObject(group);
                sl.Add(sd);
            }

            return sl;            
        }


        public SiteDetails GetSite(string siteName)
        {
            // Looks the site up by name through SFSSettings rather than the catalog, and returns
            // null for an unknown name.
            ServerSite custSite = SFSSettings.Instance.GetServerSite(siteName);

            if (custSite == null)
                return null;

            return GetSiteObject(custSite.CatalogItem);
        }

        // Adds/Updates storage site.
        //   siteName - site name
        //   expireDate - (optional) site expire date
        //   isActive - (optional) true if site is active, false otherwise
        //   desc - (optional) description
        //   isDefault - (optional) true if it is the default site, false otherwise
        //   isStorageLimit - (optional) if storage limit is enabled for site
        //   storageLimit - (optional) storage limit (in MB)
        //   isSessionsLimit - (optional) if concurrency limit is enabled for site
        //   sessionsLimit - (optional) concurrency limit (# of sessions)
        //   isTefPlusAllowed - (optional) if site is allowed TEF+ mode, false otherwise
        //   isPublicProjectAllowed - (optional) if site is allowed to access and view public projects, false otherwise
        public SiteDetails AddUpdateSite(string siteName, DateTime? expireDate = null, bool? isActive = true, string desc = null, bool? isDefault = null /*do not save setting null as means False*/, Boolean? isStorageLimit = null, long? storageLimit = null, Boolean? isSessionsLimit = null, long? sessionsLimit = null, Boolean? isTefPlusAllowed = null, Boolean? isPublicProjectAllowed = null)
        {
            // The site is looked up before the name is validated; validation still runs before
            // anything is created or changed.
            lock (o_Locker)
            {
                ServerSite currSite = SFSSettings.Instance.GetServerSite(siteName);

                //Site name validation
                if (!System.Text.RegularExpressions.Regex.IsMatch(siteName ?? "", @"^.{1,20}$"))
                    throw new Exception("A site name cannot exceed 20 characters.");
                // The first character must not be a digit, and the rest must be ASCII letters or
                // digits, within 1 to 20 characters: "Site1" passes, while "1Site" and "my site"
                // fail.
                if (!System.Text.RegularExpressions.Regex.IsMatch(siteName ?? "", @"^[^0-9][a-zA-Z0-9]*$"))
                    throw new Exception("The site name may contain only letters and numbers.");

                // Null when no server site has that name, which leads to creating a new catalog
                // site.
                var catalogSite = currSite?.CatalogItem;

                // If site does not exists - we will create new one                
                if (catalogSite == null)
                {
                    catalogSite = new CatalogSite();
                    catalogSite.Name = siteName;
                    catalogSite.IsActive = true;
                }

                Boolean mustUpdate = true;

                // Worked out before any assignment, so it compares the arguments against the
                // stored values.
                if (catalogSite != null && catalogSite.ExpireDate == expireDate && (isActive == null || catalogSite.IsActive == isActive) &&
                    (isDefault == null || catalogSite.IsDefault == isDefault) && (isStorageLimit == null || catalogSite.LimitStorageFlag == isStorageLimit) && (isSessionsLimit == null || catalogSite.LimitSessionsFlag == isSessionsLimit) &&
                    (desc == null || catalogSite.Description == desc) && (storageLimit == null || catalogSite.LimitStorageValueMB == storageLimit) && (sessionsLimit == null || catalogSite.LimitSessionsValue == sessionsLimit) &&
                    (isTefPlusAllowed == null || catalogSite.IsTefPlusAllowed == isTefPlusAllowed) && (isPublicProjectAllowed == null || catalogSite.IsPublicProjectAllowed == isPublicProjectAllowed))
                {
                    mustUpdate = false;
                }


                if (expireDate != null)
                    catalogSite.ExpireDate = (DateTime)expireDate;

                if (isActive != null)
                    catalogSite.IsActive = (Boolean)isActive;

                if (desc != null)
                    catalogSite.Description = desc;

                // False never clears the flag, because only a true value is written, so a default
                // site stays default until another site claims it.
                if (isDefault != null)
                {
                    CatalogSite defaultSite = null;
                    // Making this site the default first clears the flag on the current default
                    // site and saves that site at once, so the old default has already changed if
                    // a later step here throws.
                    if ((Boolean)isDefault && !catalogSite.IsDefault)
                    {
                        defaultSite = CatalogAPI.Instance.GetDefaultSite();
                        if (defaultSite != null && defaultSite.Id != catalogSite.Id)
                        {
                            defaultSite.IsDefault = false;
                            CatalogAPI.Instance.UpdateSite(defaultSite);
                        }
                    }
                    // Do not save setting null as means False. Save only if true                    
                    if ((Boolean)isDefault)
                        catalogSite.IsDefault = (Boolean)isDefault;
                }

                if (isStorageLimit != null)
                {
                    catalogSite.LimitStorageFlag = (Boolean)isStorageLimit;
                    if (storageLimit != null && (Boolean)isStorageLimit)
                        catalogSite.LimitStorageValueMB = (long)storageLimit;
                }

                if (isSessionsLimit != null)
                {
                    catalogSite.LimitSessionsFlag = (Boolean)isSessionsLimit;
                    if (sessionsLimit != null && (Boolean)isSessionsLimit)
                        catalogSite.LimitSessionsValue = (long)sessionsLimit;
                }

                if (isTefPlusAllowed != null)
                    catalogSite.IsTefPlusAllowed = (Boolean)isTefPlusAllowed;

                if (isPublicProjectAllowed != null)
                    catalogSite.IsPublicProjectAllowed = (Boolean)isPublicProjectAllowed;

                            

                // InitNewSite runs only after AddSite returns, so it receives the saved site.
                if (catalogSite.IsTransient()) // Creating new site
                {
                    CatalogAPI.Instance.AddSite(catalogSite);
                    SFSSettings.Instance.InitNewSite(catalogSite);
                }
                else if (mustUpdate)
                {
                    CatalogAPI.Instance.UpdateSite(catalogSite);

                   
                }
                
                    
                        
                return GetSiteObject(catalogSite);
            }//end lock
        }

        public void RemoveSite(string siteName)
        {
            lock (o_Locker)
            {
                // An unknown site name returns without error.
                ServerSite customerSite = SFSSettings.Instance.GetServerSite(siteName);

                if (customerSite == null)
                    return;

                CatalogSite site = customerSite.CatalogItem;
                var groups = CatalogAPI.Instance.GetGroups(site);
                // Each group goes through RemoveGroup, so the last-admin rules apply and can abort
                // removal midway. RemoveGroup works in CurrentSiteContext, so the removed site is
                // the context while its groups go.
                ServerSite previousSiteContext = CurrentSiteContext;
                // The try/finally restores the previous context even when RemoveGroup throws
                // because of a last administrator.
                CurrentSiteContext = customerSite;
                try
                {
                    foreach (CatalogGroup group in groups)
                        RemoveGroup(group.Name);
                }
                finally
                {
                    CurrentSiteContext = previousSiteContext;
                }

                // Reached only when every group was removed; an exception above leaves the site
                // and any remaining groups in place.
                CatalogAPI.Instance.RemoveSite(site.Id);

            }//end lock
        }

        public SiteDetails GetSiteObject(CatalogSite catalogSite)
        {
            // The site's details nest its groups, and GetGroupObject nests their users, so one
            // call runs one user query per group.
            var cg = CatalogAPI.Instance.GetGroups(catalogSite);
            List<GroupDetails> gl = new List<GroupDetails>();

            foreach (var group in cg)
            {
                var gd = GetGroupObject(group);
                gl.Add(gd);
            }

            SiteDetails sd = new SiteDetails();
            sd.Name = catalogSite.Name;
            sd.Description = catalogSite.Description;
            sd.ExpireDate = catalogSite.ExpireDate;
            sd.IsActive = catalogSite.IsActive;
            sd.IsStorageLimit = catalogSite.LimitStorageFlag.ToString().ToLower();
            sd.StorageLimit = (catalogSite.LimitStorageValueMB / 1024).ToString();
            sd.IsSessionsLimit = catalogSite.LimitSessionsFlag.ToString().ToLower();
            sd.SessionsLimit = catalogSite.LimitSessionsValue.ToString();
            // The TEF+ and public-project flags are returned as lowercase text, like the limit
            // flags.
            sd.IsTefPlusAllowed = catalogSite.IsTefPlusAllowed.ToString().ToLower();
            sd.IsPublicProjectAllowed = catalogSite.IsPublicProjectAllowed.ToString().ToLower();
            sd.Groups = gl;

            return sd;
        }

        // Assign existing user to an existing group.
        // If user is already a member of the group, method does nothing.
        // If new group membership cannot be added to user, exception is thrown.
        public void AssignUserToGroup(string username, string groupName)
        {
            // Runs without the lock. Both names are resolved in CurrentSiteContext, and a missing
            // one throws with that name in the message.
            var user = CatalogAPI.Instance.GetUser(CurrentSiteContext.CatalogItem, username);

            if (user == null)
                throw new Exception(string.Format("Failed to assign user to group: user {0} does not exist", username));

            var group = CatalogAPI.Instance.GetGroup(CurrentSiteContext.CatalogItem, groupName);

            if (group == null)
                throw new Exception(string.Format("Failed to assign user to group: group {0} does not exist", groupName));

            // _Group is the primary group and GroupsMembership holds the Ids of extra groups, so
            // the user already belongs to the group when either one matches.
            if (user._Group.Id == group.Id)
            {
                return; // Do nothing : user is already part of the group
            }

            if (user.GroupsMembership.Contains(group.Id))
            {
                return; // Do nothing : user is already a member of the group
            }

            // The user's list is changed in place and then saved through UpdateUser.
            user.GroupsMembership.Add(group.Id);

            CatalogAPI.Instance.UpdateUser(user);
        }
        
        // Removes user from a group.
        // If user is not a member of that group, method does nothing.
        public void RemoveUserFromGroup(string username, string groupName)
        {
            // Only GroupsMembership is touched, so naming the user's primary group does nothing
            // unless its Id is also in that list.
            var user = CatalogAPI.Instance.GetUser(CurrentSiteContext.CatalogItem, username);

            if (user == null)
                throw new Exception(string.Format("Failed to remove user from group: user {0} does not exist", username));

            var group = CatalogAPI.Instance.GetGroup(CurrentSiteContext.CatalogItem, groupName);

            if (group == null)
                throw new Exception(string.Format("Failed to remove user from group: group {0} does not exist", groupName));


            if (user.GroupsMembership.Contains(group.Id))
            {
                // RemoveAll drops every copy of the Id, so duplicate entries go in one save.
                user.GroupsMembership.RemoveAll(x => x == group.Id);
                CatalogAPI.Instance.UpdateUser(user);
            }
        }
        
        // Return all group memberships of the user.
        // If user does not exist, exception is thrown.
        public List<GroupMembership> GetGroupMembershipsOfUser(string username)
        {
            var user = CatalogAPI.Instance.GetUser(CurrentSiteContext.CatalogItem, username);

            if (user == null)
                throw new Exception(string.Format("Failed to get group memberships of user: user {0} does not exist", username));

            // One UserDetails is built and shared by every membership entry.
            var users = GetUserObject(user);

            List<GroupMembership> groupMemberships = new List<GroupMembership>();

            // The primary group comes first and is flagged true; extra groups follow, flagged
            // false.
            groupMemberships.Add(new GroupMembership(users, GetGroupObject(user._Group), true));

            if (user.GroupsMembership.Count > 0)
            {
                foreach (var gm in user.GroupsMembership)
                {
                    // Skips Ids already listed, so the primary group or a repeated Id gives one
                    // entry. Example: primary group 3 with GroupsMembership [3, 5, 5] gives
                    // entries for 3 (true) and 5 (false).
                    if (!groupMemberships.Exists(x => x.Group.Id == gm)) // Add group only if it does not exist
                    {
                        // Loaded by Id with no site argument, unlike the name lookups above.
                        var group = CatalogAPI.Instance.GetGroup(gm);
                        groupMemberships.Add(new GroupMembership(users, GetGroupObject(group), false));
                    }
                }
            }

            return groupMemberships;
        }

        // Sets site context for user
        public void SetSiteContext(string siteName)
        {
            // Site keys are lowercased before lookup, so "Main" and "main" name the same site.
            if (!string.IsNullOrEmpty(siteName) && SFSSettings.Instance.Sites[siteName.ToLower()] == null)
                throw new Exception(string.Format("Site cannot be found", siteName));

            // An empty name resets the context to the request's own site; every later user and
            // group call on this instance uses the chosen site.
            CurrentSiteContext = string.IsNullOrEmpty(siteName) ? SFSSettings.Instance.GetCurrentServerSite(Context) : SFSSettings.Instance.Sites[siteName.ToLower()];
        }

        private string GenerateDataSourceName(string groupName, CatalogSite catalogSite)
        {
            // Appends "DS" and, while the site already has a data source of that name, tries
            // numbered variants. suffix++ moves past 1 before the first numbered try, so "Sales"
            // gives "SalesDS", then "SalesDS_2", then "SalesDS_3"; "SalesDS_1" is never produced.
            int suffix = 0;
            string groupDataSourceName;
            do
            {
                groupDataSourceName = groupName.Trim() + "DS";
                if (suffix++ > 0)
                {
                    groupDataSourceName = groupDataSourceName + "_" + suffix.ToString();
                }
            }
            while (CatalogAPI.Instance.GetDataSource(groupDataSourceName, catalogSite) != null);
            return groupDataSourceName;
        }

        private void SetGroupByName(CatalogUser catalogUser, string groupName, string defaultGroupName = null)
        {
            // An empty groupName falls back to defaultGroupName, which AddUpdateUser passes only
            // when building a new user.
            string groupNameToLoad = string.IsNullOrEmpty(groupName) ? defaultGroupName : groupName;
            CatalogGroup group = CatalogAPI.Instance.GetGroup(CurrentSiteContext.CatalogItem, groupNameToLoad);
            if (group == null)
            {
                // Thrown before the caller reaches its add or update call, so a missing group
                // stops the save.
                throw new Exception("Unable to add user to group '" + groupNameToLoad + "'. Group does not exist.");
            }
            catalogUser._Group = group;
        }

        public void Log(SG.LogLevel logLevel, string title, string message=null, string siteContext = null, Exception exception = null)
        {
            // Maps each SG.LogLevel onto the matching Logger method. Error and Warn take two extra
            // arguments, passed as null, and Debug passes LanriDor.LogLevel.Debug explicitly.
            switch (logLevel)
            {
                case SG.LogLevel.Error:
                    Logger.Error(title, exception, siteContext, message, null, null);
                    break;
                case SG.LogLevel.Warn:
                    Logger.Warn(title, exception, siteContext, message, null, null);
                    break;
                case SG.LogLevel.Info:
                    Logger.Info(title, exception, siteContext, message);
                    break;
                case SG.LogLevel.Admin:
                    Logger.Admin(title, exception, siteContext, message);
                    break;
                case SG.LogLevel.Debug:
                     Logger.Debug(title, exception, siteContext, message, LanriDor.LogLevel.Debug);
                    break;
                default:
                    // Any value other than the five handled levels throws instead of being
                    // dropped.
                    throw new Exception("Unknown Log level: " + logLevel.ToString());
            }
        }
    }
}
