/*
 * Output shape of a spatial reference; every member is nullable, so any of them may be missing
 * from results.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;
public class SpatialReferenceDto
{
    public long? Id { get; set; }
    public string? Description { get; set; }
    public string? Wkt { get; set; }
    public bool? IsLatLon { get; set; }
    public bool? IsFullWkt { get; set; }
    public string? Epsg { get; set; }
}
