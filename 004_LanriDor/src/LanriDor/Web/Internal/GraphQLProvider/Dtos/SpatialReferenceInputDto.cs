/*
 * Input for a spatial reference: Wkt must be set, Description is optional.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;
public class SpatialReferenceInputDto
{
    public string? Description { get; set; }
    public required string Wkt { get; set; }
}
