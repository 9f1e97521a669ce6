/*
 * Target tables by number; data, at 1, is the only one.
 */
namespace Catalog.StatisticsAPI
{
    public enum TargetTableEnum
    {
        data = 1
    }
}
