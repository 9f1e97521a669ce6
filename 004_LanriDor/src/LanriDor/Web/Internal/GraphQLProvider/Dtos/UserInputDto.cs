/*
 * Input for a user. Username, GroupId, Password and both limit values must always be set; the
 * other members fall back to defaults or null.
 */
using Catalog.Model;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;
public class UserInputDto
{
    public required string Username { get; set; }
    public string? DisplayName { get; set; }
    public UserPermissionType? Permission { get; set; }
    public required long GroupId { get; set; }
    public bool IsActive { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public bool PasswordChangeRequired { get; set; }
    public string? String1 { get; set; }
    public string? String2 { get; set; }
    /// <summary>
    /// These flags sit apart from the values below, and the values must be set even when a flag is
    /// false.
    /// </summary>
    public bool LimitSessionsFlag { get; set; }
    public bool LimitStorageFlag { get; set; }
    public required long LimitSessionsValue { get; set; }
    /// <summary>
    /// Decimal in megabytes, so fractional storage limits are allowed.
    /// </summary>
    public required decimal LimitStorageValueMB { get; set; }
    public bool AllowNotifications { get; set; }
    public required string Password { get; set; }
    public string? AccessToken { get; set; }
    public bool IsSGCloudUser { get; set; }
    public string? AccessTokenKey { get; set; }
}
