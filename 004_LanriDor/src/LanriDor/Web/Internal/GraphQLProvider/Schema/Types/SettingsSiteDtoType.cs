using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Types;

/// <summary>
///     Represents the type definition for a site's settings in the GraphQL schema.
///     This class defines the fields and their descriptions that are exposed
///     for a specific site object, including source, TEF configurations,
///     public streaming URLs, and additional settings such as Draco compression,
///     layer category configurations, and expiration date details.
/// </summary>
public class SettingsSiteDtoType : ObjectType<SettingsSiteDto>
{
    protected override void Configure(IObjectTypeDescriptor<SettingsSiteDto> descriptor)
    {
        // SameSiteCookies, ResponseSizeInfo and SiteExpirationDate are not declared here, so they
        // are exposed only if implicit field binding is in effect.
        descriptor.Name("SettingsSite")
            .Description("Represents site-specific settings and configurations.");

        // Default3DTilesVersion builds a new DTO on every resolve; it is not cached the way the
        // constructor-built fields are.
        descriptor.Field(f => f.Default3DTilesVersion)
            .Type<NonNullType<SettingsDefault3DTilesVersionDtoType>>()
            .Description("Supported versions of 3D tiles for the site.");

        descriptor.Field(f => f.TEFConfigurations)
            .Type<NonNullType<SettingsTEFConfigurationsDtoType>>()
            .Description("TerraExplorer Fusion configurations for the site.");

        // The URL is recomputed on every request; any trailing slashes are removed before
        // "/Streamer" is appended, so the result never has a double slash.
        descriptor.Field(f => f.PublicStreamingUrl)
            .Description("The public URL used for streaming services from the site.");

        descriptor.Field(f => f.ServerVersion)
            .Description("The current version of the BrineTro Server.");

        descriptor.Field(f => f.IsDracoCompression)
            .Description("Indicates whether Draco compression is enabled for data.");

        descriptor.Field(f => f.EnableLayerCategories)
            .Description("Specifies if layer categories are enabled on the site.");

        descriptor.Field(f => f.EnableLayerCategoriesForGuests)
            .Description("Indicates if guests can access layer categories.");
    }
}
