using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Types;

/// <summary>
///     Represents the GraphQL type definition for TEF data configurations.
///     This class defines the fields and descriptions for the structure of
///     TEF data objects used in GraphQL queries and responses.
///     Fields include:
///     - Key: Unique identifier for the TEF data.
///     - Name: Name of the TEF configuration.
///     - IsDefault: Indicates if this is the default TEF configuration.
///     - Language: Language used in the TEF configuration.
///     - CustomLanguage: Custom language option for the TEF configuration.
///     - StartupScript: Startup script associated with the TEF configuration.
///     - CssScript: CSS script used in the TEF configuration.
///     - LoginMode: Login mode selected in the TEF configuration.
///     - LoginToken: Login token associated with the TEF configuration.
/// </summary>
public class SettingsTefDataDtoType : ObjectType<SettingsTefDataDto>
{
    protected override void Configure(IObjectTypeDescriptor<SettingsTefDataDto> descriptor)
    {
        descriptor.Name("SettingsTefData")
            .Description("Represents a single TEF data configuration, including custom scripts and settings.");

        // Key is the catalog config id passed to GetTefSettings.
        descriptor.Field(f => f.Key)
            .Description("The unique identifier for the TEF data.");

        descriptor.Field(f => f.Name)
            .Description("The name of the TEF configuration.");

        descriptor.Field(f => f.IsDefault)
            .Description("Indicates whether this configuration is the default TEF configuration.");

        descriptor.Field(f => f.Language)
            .Description("The language used in the TEF configuration.");

        descriptor.Field(f => f.CustomLanguage)
            .Description("The custom language option for the TEF configuration.");

        descriptor.Field(f => f.StartupScript)
            .Description("The startup script associated with the TEF configuration.");

        descriptor.Field(f => f.CssScript)
            .Description("The CSS script used in the TEF configuration.");

        descriptor.Field(f => f.LoginMode)
            .Description("The login mode used for this TEF configuration.");

        // The stored login token is returned to clients as is.
        descriptor.Field(f => f.LoginToken)
            .Description("The login token associated with this TEF configuration.");
    }
}
