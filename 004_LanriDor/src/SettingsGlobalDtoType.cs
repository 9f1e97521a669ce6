/*
 * Exposes the global server settings DTO as the GraphQL output object type named SettingsGlobal,
 * with a schema description on each listed property. HotChocolate calls Configure once while it
 * builds the schema. Under the library's default implicit binding, these field calls add
 * descriptions and do not by themselves hide other public properties of the DTO. Each field bound
 * through an expression resolves straight from the matching property, so the code that fills the
 * DTO decides every returned value.
 */
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents the GraphQL type definition for the <see cref="SettingsGlobalDto"/>.
/// Defines the schema mapping for the global settings data.
/// </summary>
public class SettingsGlobalDtoType : ObjectType<SettingsGlobalDto>
{
    /// <summary>
    /// Configures the GraphQL schema for the <see cref="SettingsGlobalDto"/>.
    /// Specifies the fields, their descriptions, and related configurations.
    /// </summary>
    /// <param name="descriptor">The descriptor used to configure the object type.</param>
    protected override void Configure(IObjectTypeDescriptor<SettingsGlobalDto> descriptor)
    {
        // Queries, fragments and introspection see this schema name, not the C# class name, so
        // renaming it changes the public contract. The Super Admin wording is documentation only,
        // since no authorization is attached in this configuration.
        descriptor.Name("SettingsGlobal")
            .Description("Represents the global settings accessible only to Super Admin users.");

        descriptor.Field(f => f.ServerName)
            .Description("The server's unique name as configured.");

        descriptor.Field(f => f.ServerTitle)
            .Description("The title of the server.");

        descriptor.Field(f => f.PublicAccessUrl)
            .Description("The public URL used for accessing the server.");

        // This output-only flag has no counterpart in SettingsGlobalInputDtoType. Clients can read
        // whether the URL comes from app settings but cannot set that through the input type.
        descriptor.Field(f => f.IsPublicAccessUrlOverwritten)
            .Description("Indicates whether the public access URL is configured in the app settings file.");

        descriptor.Field(f => f.AllowDataSourcesAutoScan)
            .Description("Indicates whether auto-scanning for data sources is enabled.");

        descriptor.Field(f => f.CORSEnabled)
            .Description("Indicates if CORS (Cross-Origin Resource Sharing) is enabled.");

        descriptor.Field(f => f.SameSiteCookies)
            .Description("Settings for SameSite cookies for better security.");

        descriptor.Field(f => f.FadeEnabled)
            .Description("Specifies if fading is enabled (primarily for Internet Explorer compatibility).");

        descriptor.Field(f => f.SGServicesSource)
            .Description("The configuration file source for BrineTro services.");

        descriptor.Field(f => f.DataLocation)
            .Description("The directory path where cached data is stored.");

        descriptor.Field(f => f.Languages)
            .Description("Settings for managing supported languages, including translations.");

        // The percentage ranges for this field and the next one are described, not enforced. No
        // range validation is attached here, so any value the DTO carries is returned as is.
        descriptor.Field(f => f.WMSJpegQuality)
            .Description("The JPEG quality percentage for WMS images.");

        descriptor.Field(f => f.WMSImageQuality)
            .Description("The image quality percentage for WMS output.");

        descriptor.Field(f => f.WMSMaximumImageSize)
            .Description("The maximum size for WMS images in pixels.");

        descriptor.Field(f => f.FreeTBPConn)
            .Description("The number of free connection minutes for TerraBuilder Publisher.");

        descriptor.Field(f => f.MinTBPConn)
            .Description("The minimum connection time for TerraBuilder Publisher in minutes.");

        descriptor.Field(f => f.MaxFusersPerTBP)
            .Description("The maximum number of users per TerraBuilder Publisher session.");

        descriptor.Field(f => f.DBDir)
            .Description("The directory path to the server's configuration database.");

        descriptor.Field(f => f.LicenseType)
            .Description("The type of license applied to the server.");

        descriptor.Field(f => f.LicenseSerial)
            .Description("The serial number of the server license.");

        // The dd-MMM-yyyy format is stated only in the description. The field returns the property
        // value unchanged, so the code that populates LicenseExpire must produce that format.
        descriptor.Field(f => f.LicenseExpire)
            .Description("The expiration date of the server license, formatted as 'dd-MMM-yyyy'.");

        descriptor.Field(f => f.ExpireLicenseDaysLeft)
            .Description("The number of days left before the server license expires.");

        descriptor.Field(f => f.Servers)
            .Description("Settings for the connected BrineTro servers.");
    }
}
