/*
 * UserDto is the output shape of a user, and UserDtoType publishes it as the GraphQL object "User"
 * with a description for each field. Most members are nullable, so those fields can come back
 * null. Non-nullable members such as DateCreated, TotalFileSize and AllowNotifications always have
 * a value, and IsPasswordChangeRequired must be set because it is required. One member is renamed
 * in the schema: TotalFileSize appears as storageUsed.
 */
using System.Diagnostics.CodeAnalysis;
using Catalog.Model;
using HotChocolate.Types;
using HotChocolate.Types.Descriptors;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;
public class UserDto
{
    public long? Id { get; set; }
    public SiteDto? Site { get; set; }
    public string? Username { get; set; }
    public string? DisplayName { get; set; }
    public UserPermissionDto? Permission { get; set; }
    /// <summary>
    /// Non-nullable, so it always holds a value (the type's default if never set), unlike the
    /// nullable Permission object.
    /// </summary>
    public UserPermissionType UserPermissionType { get; set; }
    public GroupDto? Group { get; set; }
    public bool? IsActive { get; set; }
    public DateTime? ExpirationDate { get; set; }
    /// <summary>
    /// Required, so every object initializer that creates a UserDto must set it or the code will
    /// not compile.
    /// </summary>
    public required bool IsPasswordChangeRequired { get; set; }
    public string? String1 { get; set; }
    public string? String2 { get; set; }
    public bool AllowNotifications { get; set; }
    public ResourceLimitsDto? ResourceLimits { get; set; }
    public bool? IsPermanentToken { get; set; }
    public bool IsSGCloudUser { get; set; }
    /// <summary>
    /// Exposed as storageUsed, and the schema description gives its unit as MB.
    /// </summary>
    public long TotalFileSize { get; set; }
    public DateTime DateCreated { get; set; }
    public string? AccessTokenKey { get; set; }
}

/// <summary>
/// Keeps this schema-only configuration class out of code coverage reports.
/// </summary>
[ExcludeFromCodeCoverage]
public class UserDtoType : ObjectType<UserDto>
{
    protected override void Configure(IObjectTypeDescriptor<UserDto> descriptor)
    {
        descriptor.Name("User").Description($"Represents a user with specific attributes and configurations.");

        descriptor.Field(f => f.Id).Description("The unique identifier of the user.");
        descriptor.Field(f => f.Site).Description("The site to which the user belongs.");
        descriptor.Field(f => f.Username).Description("The username of the user.");
        descriptor.Field(f => f.DisplayName).Description("The display name of the user.");
        descriptor.Field(f => f.Permission).Description("The permission settings for the user.");
        descriptor.Field(f => f.Group).Description("The group to which the user belongs.");
        descriptor.Field(f => f.IsActive).Description("Indicates whether the user is active.");
        descriptor.Field(f => f.ExpirationDate).Description("The expiration date of the user's account.");
        descriptor.Field(f => f.DateCreated).Description("The creation date of the user's account.");
        descriptor.Field(f => f.IsPasswordChangeRequired).Description("Indicates whether the user is required to change their password.");
        descriptor.Field(f => f.String1).Description("An optional string field for the user.");
        descriptor.Field(f => f.String2).Description("Another optional string field for the user.");
        descriptor.Field(f => f.AllowNotifications).Description("Indicates whether the user allows notifications.");
        descriptor.Field(f => f.ResourceLimits).Description("The resource limits associated with the user.");
        descriptor.Field(f => f.IsPermanentToken).Description("Indicates whether the user has a permanent token.");
        // Name overrides the inferred field name, so clients query storageUsed, not totalFileSize.
        descriptor.Field(f => f.TotalFileSize).Name("storageUsed").Description("The storage used by the user in MB.");
        // Configured apart from Permission: Permission is the nullable object with name and
        // description, and this is the plain non-nullable type value.
        descriptor.Field(f => f.UserPermissionType).Description("The user's permission type.");
        descriptor.Field(f => f.IsSGCloudUser).Description("Indicates whether the user is an SG Cloud user.");
    }
}
