/*
 * Task states numbered 1 to 4; the value 0 matches none.
 */
namespace Catalog.Model
{
    public enum TaskStatusType
    {
        Pending = 1,
        Working = 2,
        Succeed = 3,
        Failed = 4
    }
}
