using UIBase;

namespace LanriDor.Tests.Adapters;

public class ProjectionAxisTests
{
    /// <summary>WMS 1.3 and WMTS write coordinates in the system's own axis order.</summary>
    [Fact]
    public void GeographicEpsgSystemsComeLatitudeFirst()
    {
        Assert.True(Projection.IsCoordinatesReversedInCrsUnits("EPSG:4326"));
        Assert.True(Projection.IsCoordinatesReversedInCrsUnits("urn:ogc:def:crs:EPSG::4326"));
        Assert.False(Projection.IsCoordinatesReversedInCrsUnits("EPSG:3857"));
        Assert.False(Projection.IsCoordinatesReversedInCrsUnits("CRS:84"));
    }
}
