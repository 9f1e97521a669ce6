/*
 * Registers three Hot Chocolate types: an enum type for TEF login modes, an input type for one TEF
 * configuration, and an object type for TEF language options. Each sets its GraphQL name and
 * descriptions on its descriptor.
 */
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Types;

public class SettingsTefLoginModeType : EnumType<SettingsTefLoginMode>
{
    protected override void Configure(IEnumTypeDescriptor<SettingsTefLoginMode> descriptor)
    {
        descriptor.Name("SettingsTefLoginMode")
            .Description("Enumeration for TEF login modes.");

        // The three values keep the lower-case C# member names, which are the same strings as the
        // keys in TefLoginModeOptions.
        descriptor.Value(SettingsTefLoginMode.none)
            .Description("No login mode is enforced.");

        descriptor.Value(SettingsTefLoginMode.force)
            .Description("Login is forced for all users.");

        descriptor.Value(SettingsTefLoginMode.token)
            .Description("Login via token is required.");
    }
}

/// <summary>
/// The schema name TefDataInput differs from the CLR class name, so clients must use TefDataInput
/// in mutation variables.
/// </summary>
public class SettingsTefDataInputDtoType : InputObjectType<SettingsTefDataInputDto>
{
    protected override void Configure(IInputObjectTypeDescriptor<SettingsTefDataInputDto> descriptor)
    {
        descriptor.Name("TefDataInput")
            .Description("Input type for TEF data.");

        // Key is a nullable long on the DTO, so clients may leave it out of the input.
        descriptor.Field(f => f.Key)
            .Description("The unique key for the TEF data.");

        // Name is declared required on SettingsTefDataInputDto.
        descriptor.Field(f => f.Name)
            .Description("The name of the TEF data.");

        descriptor.Field(f => f.IsDefault)
            .Description("Indicates whether this is the default TEF data.");

        // The field is bound to the string property, not to SettingsTefLoginModeType, so the
        // enum's values are not checked against this input.
        descriptor.Field(f => f.LoginMode)
            .Description("The login mode for the TEF data.");

        descriptor.Field(f => f.Language)
            .Description("The language setting for the TEF data.");

        descriptor.Field(f => f.StartupScript)
            .Description("The startup script for the TEF data.");

        descriptor.Field(f => f.CssScript)
            .Description("The CSS script for the TEF data.");

        descriptor.Field(f => f.LoginToken)
            .Description("The login token for the TEF data.");
    }
}

/// <summary>
/// Names and describes the List, SelectedItem and IsEnabled fields of SettingsTefLanguagesDto for
/// the schema.
/// </summary>
public class SettingsTefLanguagesDtoType : ObjectType<SettingsTefLanguagesDto>
{
    protected override void Configure(IObjectTypeDescriptor<SettingsTefLanguagesDto> descriptor)
    {
        descriptor.Name("SettingsTefLanguages")
            .Description("Represents the TEF (TerraExplorer Fusion) language configurations available for the site.");

        descriptor.Field(f => f.List)
            .Description("A dictionary of available languages where the key and value represent the language code and its corresponding name.");

        descriptor.Field(f => f.SelectedItem)
            .Description("The currently selected language for TEF configuration.");

        descriptor.Field(f => f.IsEnabled)
            .Description("Indicates whether the TEF language configuration is enabled.");
    }
}
