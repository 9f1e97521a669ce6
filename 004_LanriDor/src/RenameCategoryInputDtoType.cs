/*
 * Defines the GraphQL input "RenameCategoryInput", which requires both the category Id and its new
 * Name.
 */
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;


public class RenameCategoryInputDtoType : InputObjectType<RenameCategoryInputDto>
{
	protected override void Configure(IInputObjectTypeDescriptor<RenameCategoryInputDto> descriptor)
	{
		descriptor
			.Name("RenameCategoryInput")
			.Description("Represents the input required to rename a category.");

		// Calling Description before Type has no effect on the result. Each call only sets one
		// property of the field descriptor.
		descriptor.Field(t => t.Id)
			.Description("The unique identifier of the category to be renamed.")
			.Type<NonNullType<LongType>>();

		descriptor.Field(t => t.Name)
			.Description("The new name to assign to the category.")
			.Type<NonNullType<StringType>>();
	}
}
