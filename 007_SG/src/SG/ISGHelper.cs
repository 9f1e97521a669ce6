/*
 * Declares what a login or manager page uses to look up, add, update and remove users, groups and
 * sites, to assign users to groups and to write log entries. It also carries per-request state:
 * the typed credentials, the manager-access flag and a free value passed between pages, beside
 * read-only details of the current site.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace SG;

#nullable enable

public interface ISGHelper
{
    HttpContext? Context { get; }     // both login and manager context

    string? ExternalValue { get; set; }           // optional - for passing external property value between pages

    bool IsManagerAccess { get; set; }

    string? InputUsername { get; set; }
    string? InputPassword { get; set; }

    string? SiteName { get; }
    DateTime SiteExpireDate { get; }
    bool IsSiteActive { get; }

    // users
    UserDetails? GetUser(string username);
    /// <summary>
    /// Returns a list rather than a single user, so callers must handle zero or several matches.
    /// </summary>
    List<UserDetails> GetUserByString1(string str, bool isContained);
    List<UserDetails> GetUserByString2(string str, bool isContained);
    /// <summary>
    /// Only groupName and username are non-nullable; every other setting accepts null, yet the call
    /// returns a non-nullable UserDetails.
    /// </summary>
    UserDetails AddUpdateUser(string groupName, string username, SGPermissionType? permissionType,
        string? string1, string? string2, DateTime? expireDate = null, bool? isActive = true, string? displayName = null,
        bool? isStorageLimit = null, long? storageLimit = null, bool? isSessionsLimit = null, long? sessionsLimit = null,
        bool? allowNotifications = null, string? txtNewPW = null, bool? changeRequire = null, bool? sgCloudUser = null,
        bool? createAccessToken = null);
    void RemoveUser(string username);

    // groups
    List<GroupDetails> GetGroups();
    /// <summary>
    /// Unlike the list getters, the single-name lookups return nullable results, so callers must
    /// handle an unknown name.
    /// </summary>
    GroupDetails? GetGroup(string groupName);
    GroupDetails AddUpdateGroup(string groupName,  string? defaultUploadsDataSource = null, DateTime? expireDate = null, bool? isActive = true, string? desc = null,
        bool? isStorageLimit = null, long? storageLimit = null, bool? isSessionsLimit = null, long? sessionsLimit = null);
    void RemoveGroup(string groupName);

    // sites
    List<SiteDetails> GetSites();
    SiteDetails? GetSite(string siteName);
    SiteDetails AddUpdateSite(string siteName, DateTime? expireDate = null, bool? isActive = true, string? desc = null, bool? isDefault = null,
        bool? isStorageLimit = null, long? storageLimit = null, bool? isSessionsLimit = null, long? sessionsLimit = null,
        bool? isTefPlusAllowed = null, bool? IsPublicProjectAllowed = null);
    void RemoveSite(string siteName);

    // group\user assignments
    void AssignUserToGroup(string username, string groupName);
    void RemoveUserFromGroup(string username, string groupName);

    // group memberships
    List<GroupMembership> GetGroupMembershipsOfUser(string username);

    // other
    void SetSiteContext(string siteName);

    // logging
    void Log(LogLevel logLevel, string title, string? message = null, string? siteContext = null, Exception? exception = null);
}

#nullable disable
