/*
 * Service kinds numbered 0 to 7. The name _3D begins with an underscore because identifiers cannot
 * start with a digit.
 */
namespace Catalog.StatisticsAPI
{
    public enum SGServiceType
    {
        Shared = 0,
        _3D = 1,
        DirectConnect = 2,
        Features = 3,
        Maps = 4,
        PointCloud = 5,
        Terrain = 6,
        Upload = 7
    }
}
