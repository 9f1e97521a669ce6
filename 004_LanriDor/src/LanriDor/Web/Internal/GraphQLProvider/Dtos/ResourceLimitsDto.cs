/*
 * Holds session and storage limit flags with their values, which default to zero.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class ResourceLimitsDto
    {
        public bool IsLimitSessions { get; set; }
        public bool IsLimitStorage { get; set; }
        public long LimitSessionsValue { get; set; } = 0;
        public long LimitStorageValueMB { get; set; } = 0;
    }
}
