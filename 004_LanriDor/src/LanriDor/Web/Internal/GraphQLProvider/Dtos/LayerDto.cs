/*
 * Carries a full layer record for GraphQL output. It covers identity, read and write access,
 * ownership, geographic information, aliases, cache and resource paths, external URLs and
 * public-project flags.
 */
using Catalog.Model;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class LayerDto
{
    /// <summary>
    /// Each member marked required must be assigned in every object initializer, and the compiler
    /// rejects any construction that leaves one out.
    /// </summary>
    public required long Id { get; set; }
    public required string CatalogID { get; set; }
    public required string Name { get; set; }
    public string? LayerName { get; set; }
    public string? Description { get; set; }
    public string? Tags { get; set; }
    /// <summary>
    /// The two publish-level enums hold the enum's zero value when they are not set.
    /// </summary>
    public PublishLevelType PublishLevelReadType { get; set; }
    public PublishLevelType PublishLevelWriteType { get; set; }
    public ReadAccessDto ReadAccess { get; set; }
    public WriteAccessDto WriteAccess { get; set; }
    public long? FileSize { get; set; }
    public required SpatialItemType Type { get; set; }
    public CategoryDto? Category { get; set; }
    public DataSourceDto? DataSource { get; set; }
    /// <summary>
    /// CreatedAt and ModifiedAt are required yet nullable, so the initializer must name them but
    /// may pass null.
    /// </summary>
    public required DateTime? CreatedAt { get; set; }
    public required DateTime? ModifiedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    public required UserDto Owner { get; set; }
    public SourceGeoInformationDto? SourceGeoInformation { get; set; }
    public SourceGeoInformationDto? LatLonGeoInformation { get; set; }
    public MetaTagsDto? MetaTags { get; set; }
    public long? ProjectVersionId { get; set; }
    public required bool IsDeleted { get; set; }
    /// <summary>
    /// SuggestedBlockSize and MaximumRequestSize are doubles here, while LayerInputDto receives the
    /// same values as long.
    /// </summary>
    public double SuggestedBlockSize { get; set; }
    public double MaximumRequestSize { get; set; }
    public bool IsAutoBlockWidth { get; set; }
    /// <summary>
    /// Alias1 and Alias2 are nullable, so a layer may carry neither alias, one, or both.
    /// </summary>
    public LayerAliasDto? Alias1 { get; set; }
    public LayerAliasDto? Alias2 { get; set; }
    public DateTime? CacheCreatedAt { get; set; }
    public string? CachePath { get; set; }
    public string? SourcePath { get; set; }
    public string? PublicUrl { get; set; }
    public string? ResourcesFolderPath { get; set; }
    public long? ResourcesFolderSize { get; set; }
    public bool NoCache { get; set; }
    public string? I3SVersion { get; set; }
    public bool EnableLayerCategories { get; set; }
    public bool EnableLayerCategoriesForGuests { get; set; }
    public bool IsPublicProject { get; set; }
    public bool IsFlyFromPublish { get; set; }
    public string? CesiumMeshUrl { get; set; }
    public string? EsriUrl { get; set; }
    public string? CesiumPointCloudUrl { get; set; }
    public bool IsPublicProjectAllowedForSite { get; set; }
}
