/*
 * Exposes LayerInputActionResultDto as a GraphQL object type with two lists, one of action
 * outcomes and one of the affected layers.
 */
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class LayerInputActionResultDtoType : ObjectType<LayerInputActionResultDto>
{
	protected override void Configure(IObjectTypeDescriptor<LayerInputActionResultDto> descriptor)
	{
		descriptor.Description("Represents the result of actions performed on layer inputs, including related action and layer details.");

		// Both lists are declared non-null with non-null elements, so a null list or a null entry
		// in the resolved DTO makes execution report an error for this field instead of returning
		// null.
		descriptor.Field(f => f.ActionResultDtoList)
			.Type<NonNullType<ListType<NonNullType<ActionResultDtoType>>>>()
			.Description("A collection of results detailing the outcomes of actions performed.");

		descriptor.Field(f => f.LayerDtoList)
			.Type<NonNullType<ListType<NonNullType<LayerDtoType>>>>()
			.Description("A collection of layer data transfer objects related to the performed actions.");
	}
}
