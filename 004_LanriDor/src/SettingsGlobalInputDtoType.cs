/*
 * Defines the GraphQL input object SettingsGlobalInput that clients send to change global server
 * settings, with a description on each listed field. SettingsInputDtoType uses it as its nullable
 * SettingsGlobalInput field while requiring the site part, so a request may leave out the global
 * block entirely. Its configured field set differs from the SettingsGlobal output type: license
 * data, DBDir and the overwritten-URL flag shown there are not configured here.
 */
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents the GraphQL input type definition for <see cref="SettingsGlobalInputDto"/>.
/// Defines the schema structure for global settings input.
/// </summary>
public class SettingsGlobalInputDtoType : InputObjectType<SettingsGlobalInputDto>
{
    /// <summary>
    /// Configures the GraphQL schema for the <see cref="SettingsGlobalInputDto"/>.
    /// Each field is described and its mapping to the corresponding GraphQL input type is defined.
    /// </summary>
    /// <param name="descriptor">The descriptor used to configure the input type.</param>
    protected override void Configure(IInputObjectTypeDescriptor<SettingsGlobalInputDto> descriptor)
    {
        // One GraphQL schema cannot give an input type and an output type the same name. This name
        // therefore has to stay distinct from the SettingsGlobal output type name.
        descriptor.Name("SettingsGlobalInput")
            .Description("Input type for configuring global server settings.");

        descriptor.Field(f => f.ServerName)
            .Description("The name of the server.");

        descriptor.Field(f => f.ServerTitle)
            .Description("The title displayed for the server.");

        descriptor.Field(f => f.PublicAccessUrl)
            .Description("The public URL to access the server.");

        descriptor.Field(f => f.AllowDataSourcesAutoScan)
            .Description("Specifies whether automatic scanning of data sources is allowed.");

        descriptor.Field(f => f.CORSEnabled)
            .Description("Indicates whether Cross-Origin Resource Sharing (CORS) is enabled.");

        descriptor.Field(f => f.SameSiteCookies)
            .Description("The same-site cookie policy applied to server cookies.");

        descriptor.Field(f => f.FadeEnabled)
            .Description("Specifies whether fading is enabled for Internet Explorer.");

        descriptor.Field(f => f.SGServicesSource)
            .Description("The source of the BrineTro services configuration file.");

        descriptor.Field(f => f.DataLocation)
            .Description("The location of the cache folder for server data.");

        // This input takes a singular Language, while the output type exposes a Languages field.
        // They are separate properties of different DTOs, so their shapes must be checked
        // separately when either one changes.
        descriptor.Field(f => f.Language)
            .Description("The language configured for the server.");

        descriptor.Field(f => f.WMSJpegQuality)
            .Description("The JPEG quality level for WMS (Web Map Service) images.");

        descriptor.Field(f => f.WMSImageQuality)
            .Description("The general image quality level for WMS (Web Map Service) images.");

        descriptor.Field(f => f.WMSMaximumImageSize)
            .Description("The maximum image size allowed for WMS (Web Map Service) images.");
        
        descriptor.Field(f => f.FreeTBPConn)
            .Description("The free connection time allowed for TerraBuilder Publisher (TBP).");

        descriptor.Field(f => f.MinTBPConn)
            .Description("The minimum number of connections allowed for TerraBuilder Publisher (TBP).");

        descriptor.Field(f => f.MaxFusersPerTBP)
            .Description("The maximum number of fusers allowed per TerraBuilder Publisher (TBP).");

        // This maps to ServersIsAvailable rather than the Servers field of the output type. Server
        // availability updates therefore arrive under a different property from the one clients
        // read.
        descriptor.Field(f => f.ServersIsAvailable)
            .Description("A list of servers and their availability status.");
    }
}
