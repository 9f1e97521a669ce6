/*
 * Maps ResourceLimitsDto to the GraphQL type ResourceLimits. Each flag is paired with its limit
 * value. All four fields infer non-null types from their bool and long properties.
 */
using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    /// <summary>
    /// Represents the GraphQL object type for ResourceLimitsDto.
    /// </summary>
    public class ResourceLimitsDtoType : ObjectType<ResourceLimitsDto>
    {
        protected override void Configure(IObjectTypeDescriptor<ResourceLimitsDto> descriptor)
        {
            descriptor.Name("ResourceLimits")
                .Description("Represents the resource limits applicable to an entity.");

            // Each flag says whether its limit applies. The matching value field defaults to 0 in
            // the DTO.
            descriptor.Field(f => f.IsLimitSessions)
                .Description("Indicates whether the number of sessions is restricted.");
            descriptor.Field(f => f.IsLimitStorage)
                .Description("Indicates whether storage usage is restricted.");
            descriptor.Field(f => f.LimitSessionsValue)
                .Description("Specifies the maximum number of sessions allowed.");
            // The value is in megabytes, as the property name and description state.
            descriptor.Field(f => f.LimitStorageValueMB)
                .Description("Specifies the maximum storage limit in megabytes.");
        }
    }
}
