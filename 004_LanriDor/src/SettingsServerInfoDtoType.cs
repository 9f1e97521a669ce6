using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents the GraphQL type definition for the <see cref="SettingsServerInfoDto"/>.
/// Defines the schema structure for server information settings.
/// </summary>
public class SettingsServerInfoDtoType : ObjectType<SettingsServerInfoDto>
{
    /// <summary>
    /// Configures the GraphQL schema for the <see cref="SettingsServerInfoDto"/>.
    /// Defines the structure, including server version and selected language.
    /// </summary>
    /// <param name="descriptor">The descriptor used to configure the object type.</param>
    protected override void Configure(IObjectTypeDescriptor<SettingsServerInfoDto> descriptor)
    {
        // The schema name "ServerInfo" differs from the class name; queries must use "ServerInfo".
        descriptor.Name("ServerInfo")
            .Description("Represents the server information settings, including version and selected language.");

        descriptor.Field(f => f.ServerVersion)
            .Description("The version of the server.");

        descriptor.Field(f => f.SelectedLanguage)
            .Description("The currently selected language on the server.");
            
        descriptor.Field(f => f.DefaultSite)
            .Description("The name of the default site");
        
        // These fields start with a lowercase letter in C#; HotChocolate's default naming gives
        // the schema field names, so renaming the properties changes the API.
        descriptor.Field(f => f.isTEFPlusLicenseAllowed)
            .Description("Indicates whether the TerraExplorer Fusion Plus license is allowed for the current site or user.");
        
        descriptor.Field(f => f.isPublicProjectLicenseAllowed)
            .Description("Specifies whether creating or accessing public projects is permitted under the current license.");
        
        // This flag tells clients which login flow to offer.
        descriptor.Field(f => f.isCustomAuth)
            .Description("Indicates whether custom authentication is enabled.");
    }
}
