using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Types;

/// <summary>
///     Represents the GraphQL type definition for site-specific TEF configurations.
///     This class defines the structure and description of the TEF configurations
///     available to clients, including supported languages, login modes, and
///     site-specific TEF data settings.
///     Fields include:
///     - TefLanguageOptions: Supported language options for the TEF configuration.
///     - TefLoginModeOptions: Supported login modes for the TEF configuration.
///     - TefDataList: List of site-specific TEF data settings.
/// </summary>
public class SettingsTEFConfigurationsDtoType : ObjectType<SettingsTEFConfigurationsDto>
{
    protected override void Configure(IObjectTypeDescriptor<SettingsTEFConfigurationsDto> descriptor)
    {
        descriptor.Name("SettingsTEFConfigurations")
            .Description(
                "Represents the TEF configurations for a specific site, including supported languages, login modes, and TEF data settings.");

        // The list is declared non-null and its items non-null; an empty list is allowed when the
        // site has no TEF configs.
        descriptor.Field(f => f.TefDataList)
            .Description("A list of TEF data configurations associated with the site.")
            .Type<NonNullType<ListType<NonNullType<SettingsTefDataDtoType>>>>();

        // The dictionaries are exposed to GraphQL as lists of key/value pairs.
        descriptor.Field(f => f.TefLoginModeOptions)
            .Description("Available login mode options for TEF configurations.")
            .Type<NonNullType<ListType<NonNullType<KeyValuePairType>>>>();

        descriptor.Field(f => f.TefLanguageOptions)
            .Description("Available language options for TEF configurations.")
            .Type<NonNullType<ListType<NonNullType<KeyValuePairType>>>>();
    }
}
