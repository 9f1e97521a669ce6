/*
 * Export states numbered 1 to 4; Starting is 4, after InProgress.
 */
namespace Catalog.StatisticsAPI
{
    public enum ExportStatus
    {
        Done = 1,
        Failed = 2,
        InProgress = 3,
        Starting = 4
    }
}
