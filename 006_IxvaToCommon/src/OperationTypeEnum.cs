/*
 * Six categories, numbered 0 to 5, with NONE as the zero default.
 */
namespace IxvaTo.Common
{
    public enum OperationTypeEnum
    {
        NONE = 0,
        Admin = 1,
        AccessControl = 2,
        System = 3,
        WebClient = 4,
        Upload = 5
    }
}
