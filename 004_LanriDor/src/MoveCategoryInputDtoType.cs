using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Only Id is mandatory. ParentId, BeforeOrderId and AfterOrderId may each be omitted, so the
/// handler must cope with any combination of them being null.
/// </summary>
public class MoveCategoryInputDtoType : InputObjectType<MoveCategoryInputDto>
{
	protected override void Configure(IInputObjectTypeDescriptor<MoveCategoryInputDto> descriptor)
	{
		// Define the name of the input type
		descriptor.Name("MoveCategory")
				  .Description("Input type for moving a category within a hierarchy.");

		// Configure the ID field
		descriptor.Field(t => t.Id)
				  .Type<NonNullType<LongType>>()
				  .Description("The unique identifier of the category to be moved.");

		// Configure the ParentId field
		descriptor.Field(t => t.ParentId)
				  .Type<LongType>()
				  .Description("The unique identifier of the parent category under which this category should be moved.");

		// Configure the BeforeOrderId field
		descriptor.Field(t => t.BeforeOrderId)
				  .Type<LongType>()
				  .Description("The unique identifier of the category before which the current category should be placed.");

		// Configure the AfterOrderId field
		descriptor.Field(t => t.AfterOrderId)
				  .Type<LongType>()
				  .Description("The unique identifier of the category after which the current category should be placed.");
	}
}
