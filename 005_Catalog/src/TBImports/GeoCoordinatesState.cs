/*
 * Single-bit values that can be combined; for example, Position1 | Position2 | MPP is 7.
 */
namespace Catalog.TBImports
{
    enum GeoCoordinatesState
    {
        None = 0,
        Position1 = 1,
        Position2 = 2,
        MPP = 4,
        ValueScale = 16,
        ValueOffset = 32,
        ValueMinimum = 64,
        ValueMaximum = 128,
        Grid = 256
    }
}
