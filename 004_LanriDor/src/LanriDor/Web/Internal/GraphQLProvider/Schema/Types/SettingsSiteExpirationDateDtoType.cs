using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Types;

/// <summary>
///     Represents the GraphQL object type for site expiration date settings.
/// </summary>
/// <remarks>
///     Configures the structure and descriptions for the site expiration date settings, including
///     expiration calculation status, warning flags, and messages.
/// </remarks>
public class SettingsSiteExpirationDateDtoType : ObjectType<SettingsSiteExpirationDateDto>
{
    protected override void Configure(IObjectTypeDescriptor<SettingsSiteExpirationDateDto> descriptor)
    {
        descriptor.Name("SettingsSiteExpirationDate")
            .Description("Represents details about the site expiration date, including warnings and messages.");

        // When this is false, Message is empty and ShowWarning is true.
        descriptor.Field(f => f.IsExpirationCalculated)
            .Description("Indicates whether the expiration date has been successfully calculated.");

        descriptor.Field(f => f.ShowWarning)
            .Description("Specifies whether a warning should be displayed based on the expiration date.");

        descriptor.Field(f => f.Message)
            .Description("A message providing details about the expiration status.");
    }
}
