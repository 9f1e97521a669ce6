/*
 * Declares the GraphQL input object that carries user attributes for creating or modifying a user,
 * mapping properties of UserInputDto to described schema fields. The configuration only sets the
 * type name and attaches descriptions to the fields; HotChocolate binds the incoming values to the
 * properties, and no validation or defaulting of them happens here.
 */
using HotChocolate.Types;

using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Types;

/// <summary>
/// Represents the GraphQL input type for user data, defining schema and field descriptions for user-related input.
/// </summary>
public class UserInputDtoType : InputObjectType<UserInputDto>
{
    /// <summary>
    /// Configures the GraphQL schema for the UserInputDto, including field names, types, and descriptions.
    /// </summary>
    /// <param name="descriptor">The descriptor used to configure the GraphQL schema.</param>
    protected override void Configure(IInputObjectTypeDescriptor<UserInputDto> descriptor)
    {
        // Clients refer to the type by this name in mutation arguments, so changing it changes the
        // public schema contract, not just a label.
        descriptor.Name("UserInput")
            .Description("Represents the input type for user data, allowing creation or modification of user attributes.");

        // Basic Information
        descriptor.Field(f => f.Username)
            .Description("The unique username for the user.");
        descriptor.Field(f => f.DisplayName)
            .Description("The display name of the user.");
        descriptor.Field(f => f.Permission)
            .Description("The permission level assigned to the user.");

        // Group and Account Status
        descriptor.Field(f => f.GroupId)
            .Description("The ID of the group to which the user belongs.");
        descriptor.Field(f => f.IsActive)
            .Description("Indicates whether the user is active.");
        descriptor.Field(f => f.ExpirationDate)
            .Description("The expiration date of the user's account.");
        descriptor.Field(f => f.PasswordChangeRequired)
            .Description("Indicates whether the user is required to change their password upon next login.");

        // Custom Fields and Limits
        descriptor.Field(f => f.String1)
            .Description("Optional custom field for additional user information.");
        descriptor.Field(f => f.String2)
            .Description("Optional custom field for additional user information.");
        // Each limit is exposed as a separate flag and value; nothing in this configuration ties a
        // value to its flag, so a client may send either one without the other.
        descriptor.Field(f => f.LimitSessionsFlag)
            .Description("Indicates whether session limits are enabled for the user.");
        descriptor.Field(f => f.LimitStorageFlag)
            .Description("Indicates whether storage limits are enabled for the user.");
        descriptor.Field(f => f.LimitSessionsValue)
            .Description("The maximum number of concurrent sessions allowed for the user.");
        // The megabyte unit rests only on the property name and the description; the value is
        // passed through here without any conversion.
        descriptor.Field(f => f.LimitStorageValueMB)
            .Description("The maximum storage limit, in megabytes, allocated to the user.");

        // Notifications and Password
        descriptor.Field(f => f.AllowNotifications)
            .Description("Indicates whether the user is allowed to receive notifications.");
        descriptor.Field(f => f.Password)
            .Description("The password for the user.");
        descriptor.Field(f => f.AccessToken)
            .Description("An optional access token associated with the user.");

        // Settings
        descriptor.Field(f => f.IsSGCloudUser)
            .Description("Indicates whether the user is an SG Cloud user.");
        descriptor.Field(f => f.AccessTokenKey)
            .Description("Indicates whether the user have Access Token.");
    }
}
