/*
 * Describes the exposed fields of LayerDto for the GraphQL schema and attaches a human-readable
 * description to each. No explicit type name is set, so Hot Chocolate's naming convention derives
 * the schema name from the CLR type. Every field is bound by a property lambda with no custom
 * resolver. Each field therefore returns the DTO property's value unchanged, and whatever fills a
 * LayerDto decides what clients see, including paths, URLs and access details.
 */
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class LayerDtoType : ObjectType<LayerDto>
{
    /// <summary>
    /// Runs once during schema construction. It only declares fields and descriptions, so it adds
    /// no per-request work.
    /// </summary>
    protected override void Configure(IObjectTypeDescriptor<LayerDto> descriptor)
    {
        descriptor
            .Field(l => l.Id)
            .Description("The unique identifier of the layer.");
        descriptor
            .Field(l => l.CatalogID)
            .Description("The catalog ID associated with the layer.");
        descriptor.Field(l => l.Name).Description("The name of the layer.");
        descriptor.Field(l => l.LayerName).Description("The layer name, if any.");
        descriptor
            .Field(l => l.Description)
            .Description("A brief description of the layer.");
        descriptor.Field(l => l.Tags).Description("Tags associated with the layer.");
        // Read and write publish levels are exposed as separate fields and are paired with the
        // ReadAccess and WriteAccess permission details that follow.
        descriptor
            .Field(l => l.PublishLevelReadType)
            .Description("The publish level for read access.");
        descriptor
            .Field(l => l.PublishLevelWriteType)
            .Description("The publish level for write access.");
        descriptor
            .Field(l => l.ReadAccess)
            .Description("Details about read access permissions.");
        descriptor
            .Field(l => l.WriteAccess)
            .Description("Details about write access permissions.");
        descriptor
            .Field(l => l.FileSize)
            .Description("The size of the file associated with the layer.");
        descriptor.Field(l => l.Type).Description("The type of the layer.");
        descriptor.Field(l => l.Category).Description("The category of the layer.");
        descriptor
            .Field(l => l.DataSource)
            .Description("The data source of the layer.");
        descriptor
            .Field(l => l.CreatedAt)
            .Description("The creation timestamp of the layer.");
        descriptor
            .Field(l => l.ModifiedAt)
            .Description("The last modified timestamp of the layer.");
        // DeletedAt is described as set only when applicable. IsDeleted further down exposes the
        // deletion state as a plain flag, so clients can check deletion without testing a
        // timestamp for null.
        descriptor
            .Field(l => l.DeletedAt)
            .Description("The deletion timestamp, if applicable.");
        descriptor.Field(l => l.Owner).Description("The owner of the layer.");
        descriptor
            .Field(l => l.SourceGeoInformation)
            .Description("Geographical information about the source.");
        descriptor
            .Field(l => l.LatLonGeoInformation)
            .Description("Latitude and longitude geographical information.");
        descriptor
            .Field(l => l.MetaTags)
            .Description("Meta tags associated with the layer.");
        descriptor
            .Field(l => l.ProjectVersionId)
            .Description("The project version ID associated with the layer.");
        descriptor
            .Field(l => l.IsDeleted)
            .Description("Indicates whether the layer is deleted.");
        // SuggestedBlockSize, MaximumRequestSize and IsAutoBlockWidth are passed through as
        // stored. No range or consistency between them is enforced here.
        descriptor
            .Field(l => l.SuggestedBlockSize)
            .Description("The suggested block size for the layer.");
        descriptor
            .Field(l => l.MaximumRequestSize)
            .Description("The maximum request size for the layer.");
        descriptor
            .Field(l => l.IsAutoBlockWidth)
            .Description("Indicates whether automatic block width mode is enabled.");
        // Two fixed alias slots, which match the two-slot shape of the LayerAliasesInputDto input.
        descriptor
            .Field(l => l.Alias1)
            .Description("The first alias of the layer.");
        descriptor
            .Field(l => l.Alias2)
            .Description("The second alias of the layer.");
        // The cache fields (CacheCreatedAt, CachePath) and the NoCache flag below are independent
        // properties. This type does not reconcile a cache path with caching being disabled.
        descriptor
            .Field(l => l.CacheCreatedAt)
            .Description("The timestamp when the cache was created.");
        descriptor.Field(l => l.CachePath).Description("The path to the cache file.");
        descriptor.Field(l => l.SourcePath).Description("The source file path.");
        descriptor.Field(l => l.PublicUrl).Description("The public URL of the layer.");
        descriptor
            .Field(l => l.ResourcesFolderPath)
            .Description("The path to the resources folder.");
        descriptor
            .Field(l => l.ResourcesFolderSize)
            .Description("The size of the resources folder.");
        descriptor
            .Field(l => l.NoCache)
            .Description("Indicates whether caching is disabled for the layer.");
        descriptor.Field(l => l.I3SVersion).Description("The I3S version of the layer.");
        descriptor
            .Field(l => l.EnableLayerCategories)
            .Description("Indicates whether layer categories are enabled.");
        descriptor
            .Field(l => l.EnableLayerCategoriesForGuests)
            .Description("Indicates whether layer categories are enabled for guests.");
        descriptor
            .Field(l => l.IsPublicProject)
            .Description("Indicates whether layer categories are enabled for guests.");
        descriptor
            .Field(l => l.IsFlyFromPublish)
            .Description("Indicates whether layer categories are enabled for guests.");
        // Separate 3D Tiles URLs let a client choose the one for its viewer. By their
        // descriptions, mesh and Open3DML layers use CesiumMeshUrl or EsriUrl, and point cloud
        // layers use CesiumPointCloudUrl.
        descriptor
            .Field(l => l.CesiumMeshUrl)
            .Description("The Cesium 3D Tiles URL for Mesh and Open3DML layers.");
        descriptor
            .Field(l => l.EsriUrl)
            .Description("The Esri 3D Tiles URL for Mesh and Open3DML layers.");
        descriptor
          .Field(l => l.CesiumPointCloudUrl)
          .Description("The Cesium 3D Tiles URL for PointCloud layers.");
        // A site-level permission, as opposed to the per-layer IsPublicProject flag above. Both
        // come straight from the DTO.
        descriptor
          .Field(l => l.IsPublicProjectAllowedForSite)
          .Description("Indicates whether public projects are allowed for this site.");
    }
}
