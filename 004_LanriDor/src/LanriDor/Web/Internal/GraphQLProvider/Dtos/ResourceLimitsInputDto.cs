/*
 * Every member is nullable, so a value left null stays distinct from false or zero.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class ResourceLimitsInputDto
    {
        public bool? IsLimitSessions { get; set; }
        public bool? IsLimitStorage { get; set; }
        public long? LimitSessionsValue { get; set; }
        public long? LimitStorageValueMB { get; set; }
    }
}
