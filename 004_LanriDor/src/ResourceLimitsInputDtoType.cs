/*
 * Defines the GraphQL input "ResourceLimitsInput", with two on/off switches and their limit
 * values, mapped to ResourceLimitsInputDto.
 */
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class ResourceLimitsInputDtoType : InputObjectType<ResourceLimitsInputDto>
{
	protected override void Configure(IInputObjectTypeDescriptor<ResourceLimitsInputDto> descriptor)
	{
		descriptor.Name("ResourceLimitsInput")
				  .Description("Input type for defining resource limit settings.");

		descriptor.Field(f => f.IsLimitSessions)
				  .Description("Specifies if session limits should be enforced.");

		descriptor.Field(f => f.IsLimitStorage)
				  .Description("Specifies if storage limits should be enforced.");

		// The value fields are separate from the IsLimit switches, so a request can send a limit
		// value whether or not its switch is set. Their types are inferred from the properties.
		descriptor.Field(f => f.LimitSessionsValue)
				  .Description("Defines the maximum number of allowed sessions.");

		descriptor.Field(f => f.LimitStorageValueMB)
				  .Description("Defines the maximum allowed storage in megabytes.");
	}
}
