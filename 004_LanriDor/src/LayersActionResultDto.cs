/*
 * Bundles per-operation results with the layers they touched and publishes them as the GraphQL
 * object "layersActionResult". Both lists are required in C# and non-null in the schema.
 */
using System.Collections.Generic;
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class LayersActionResultDto
{
	/// <summary>
	/// The required modifier forces initializers to set both lists, matching the non-null list
	/// types declared below.
	/// </summary>
	public required List<ActionResultDto> ActionResultDtoList { get; set; } // Required collection of action results
	public required List<LayerDto> LayerDtoList { get; set; } // Required collection of Layer DTOs
}

public class LayersActionResultDtoType : ObjectType<LayersActionResultDto>
{
	protected override void Configure(IObjectTypeDescriptor<LayersActionResultDto> descriptor)
	{
		descriptor
			.Name("layersActionResult")
			.Description("Represents the outcome of an operation involving multiple Layer, including success status and user details.");

		// The element type is the generic ObjectType<ActionResultDto>, whose fields are inferred
		// from the class, not the ActionResultDtoType that LayerInputActionResultDtoType uses.
		descriptor.Field(f => f.ActionResultDtoList)
			.Name("actionResultDtoList")
			.Type<NonNullType<ListType<NonNullType<ObjectType<ActionResultDto>>>>>()
			.Description("A list of action results for each layer operation.");

		descriptor.Field(f => f.LayerDtoList)
			.Name("layerDtoList")
			.Type<NonNullType<ListType<NonNullType<ObjectType<LayerDto>>>>>()
			.Description("A list of layers details involved in the operation.");
	}

}
