namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents the bounding box DTO
/// </summary>
public class BoundingBoxDto
{
    /// <summary>
    /// The corners are taken as given; no ordering between them is enforced.
    /// </summary>
    public required double TopLeftX { get; set; }

    public required double TopLeftY { get; set; }

    public required double BottomRightX { get; set; }

    public required double BottomRightY { get; set; }
}
