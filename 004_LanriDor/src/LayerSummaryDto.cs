/*
 * Carries one page of layers plus totals and error messages, and exposes it as the GraphQL object
 * "LayerSummary". Only the totals and the layer list are configured explicitly.
 */
using System.Collections.Generic;
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using IxvaTo.Common;

public class LayerSummaryDto
{
	/// <summary>
	/// Because the property is required, every object initializer must set it. The schema also
	/// declares it a non-null list of non-null LayerDtoType items.
	/// </summary>
	public required List<LayerDto> LayerDtoList { get; set; } // Collection of Layer DTOs
	public long TotalLayers { get; set; } // Total count of Layer records
	public long TotalCountDeleted { get; set; } // Total count of deleted Layer records
	/// <summary>
	/// Not configured in LayerSummaryDtoType, so its schema shape is not set here.
	/// </summary>
	public Metadata Metadata { get; set; } // Paging metadata

	/// <summary>
	/// Starts as an empty list, so code can append messages without a null check unless it assigns
	/// null.
	/// </summary>
	public List<string> ErrorMessages { get; set; } = new List<string>(); // List of error messages
}

public class LayerSummaryDtoType : ObjectType<LayerSummaryDto>
{
	protected override void Configure(IObjectTypeDescriptor<LayerSummaryDto> descriptor)
	{
		descriptor.Name("LayerSummary")
				  .Description("Provides a summary of layer data, including totals and detailed layer information.");

		// The long totals are mapped to LongType, keeping the full 64-bit range in the schema.
		descriptor.Field(f => f.TotalLayers)
				  .Type<NonNullType<LongType>>()
				  .Description("The total number of layers available in the system.");

		descriptor.Field(f => f.TotalCountDeleted)
				  .Type<NonNullType<LongType>>()
				  .Description("The total number of deleted layers, considering only the current site filter.");

		descriptor.Field(f => f.LayerDtoList)
				  .Type<NonNullType<ListType<NonNullType<LayerDtoType>>>>()
				  .Description("A detailed list of layers including their properties and metadata.");
	}
}
