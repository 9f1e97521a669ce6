/*
 * Carries a bounding box and a source projection supplied as geographic input.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;
public class SourceGeoInformationInputDto
{
    public BoundingBoxDto BoundingBox { get; set; }
    public SpatialReferenceInputDto ProjectionSource { get; set; }
}
