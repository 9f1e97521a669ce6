/*
 * An extent given as minimum and maximum X, Y and Z values, all settable.
 */
namespace Catalog.Model
{
    public interface IPolygon
    {
        double MinX { get; set; }
        double MaxX { get; set; }
        double MinY { get; set; }
        double MaxY { get; set; }
        double MinZ { get; set; }
        double MaxZ { get; set; }
    }
}
