/*
 * Carries layer changes sent by a client. Id must be set, and the nullable members may be left
 * out.
 */
using Catalog.Model;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class LayerInputDto
{
    public required long Id { get; set; }
    public string? Description { get; set; }
    public string? Tags { get; set; }
    public string? Metadata { get; set; }
    public long? DataSourceId { get; set; }
    public long? CategoryId { get; set; }
    /// <summary>
    /// ProjectVersionId and the two size fields are plain longs, so an unset value arrives as 0.
    /// </summary>
    public long ProjectVersionId { get; set; }
    public long SuggestedBlockSize { get; set; }
    public long MaximumRequestSize { get; set; }
    /// <summary>
    /// The nullable bools keep a missing value distinct from an explicit false; for example,
    /// NoCache null differs from NoCache false.
    /// </summary>
    public bool? IsAutoBlockWidth { get; set; }
    public bool? NoCache { get; set; }
    public MetaTagsInputDto? MetaTags { get; set; }
    public ReadAccessDto ReadAccess { get; set; }
    public WriteAccessDto WriteAccess { get; set; }
    public PublishLevelType PublishLevelReadType { get; set; }
    public PublishLevelType PublishLevelWriteType { get; set; }
    public SourceGeoInformationInputDto? SourceGeoInformation { get; set; }
    public SourceGeoInformationInputDto? LatLonGeoInformation { get; set; }
    public bool? IsPublicProject { get; set; }
}
