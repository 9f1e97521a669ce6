/*
 * Defines the data shapes exchanged through the helper interface: user, group and site records,
 * group memberships, permission and log levels, and the result of a custom authorization check.
 * Sites hold groups and groups hold users through nullable lists. Limit settings and site feature
 * flags are kept as strings, not numbers or booleans, so callers must parse them.
 */
using System;
using System.Collections.Generic;

namespace SG;

public class UserDetails
{
    public string? Username { get; set; }
    public string? GroupName { get; set; }
    public string? SiteName { get; set; }
    public DateTime ExpireDate { get; set; }
    public bool IsActive { get; set; }
    public SGPermissionType PermissionType { get; set; }
    public string? String1 { get; set; }                 // optional - store custom data
    public string? String2 { get; set; }
    public string? DisplayName { get; set; }                 // optional - user friendly name to display
    /// <summary>
    /// These limit fields are strings, while AddUpdateUser takes bool? and long? for the same
    /// settings, so values must be converted between the two forms.
    /// </summary>
    public string? IsStorageLimit { get; set; }
    public string? StorageLimit { get; set; }
    public string? IsSessionsLimit { get; set; }
    public string? SessionsLimit { get; set; }
};

public class GroupDetails
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public string? SiteName { get; set; }
    public string? Description { get; set; }
    public string? DataSourceName { get; set; }
    public DateTime ExpireDate { get; set; }
    public bool IsActive { get; set; }
    public List<UserDetails>? Users { get; set; }
    public string? IsStorageLimit { get; set; }
    public string? StorageLimit { get; set; }
    public string? IsSessionsLimit { get; set; }
    public string? SessionsLimit { get; set; }
};

public class SiteDetails
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public DateTime ExpireDate { get; set; }
    public bool IsActive { get; set; }
    public List<GroupDetails>? Groups { get; set; }
    public string? IsStorageLimit { get; set; }
    public string? StorageLimit { get; set; }
    public string? IsSessionsLimit { get; set; }
    public string? SessionsLimit { get; set; }
    public string? IsTefPlusAllowed { get; set; }
    public string? IsPublicProjectAllowed { get; set; }
};

/// <summary>
/// Values start at 1, so a default-initialised PermissionType of 0 matches no named member.
/// </summary>
public enum SGPermissionType
{
    AccessPolicy = 1,
    Viewer = 2,
    Publisher = 3,
    SiteAdmin = 4,
    SuperAdmin = 5
};

public enum LogLevel
{
    Error = 1,
    Warn = 2,
    Info = 3,
    Admin = 4,
    Debug = 5
}

#nullable enable

public class AuthorizeResult
{
    public StatusEnum Status { get; set; }
    public string? ResultValue { get; set; }
    public string? CustomMessage { get; set; }
}
#nullable disable

/// <summary>
/// Also starts at 1, so a new AuthorizeResult whose Status is never set holds 0, which is neither
/// Deny, Authorize nor External.
/// </summary>
public enum StatusEnum
{
    Deny = 1,
    Authorize = 2,
    External = 3
}

public class GroupMembership
{
    /// <summary>
    /// The parameterless constructor leaves User and Group null and IsPrimaryGroup false.
    /// </summary>
    public GroupMembership() { }
    public GroupMembership(UserDetails userDetails, GroupDetails groupDetails, bool isPrimaryGroup)
    {
        User = userDetails;
        Group = groupDetails;
        IsPrimaryGroup = isPrimaryGroup;
    }

    public UserDetails? User { get; set; }
    public GroupDetails? Group { get; set; }
    public bool IsPrimaryGroup { get; set; }
}
