/*
 * Defines the GraphQL input "MetaTagsInput", whose only field is an optional string PlaceHolder,
 * mapped to MetaTagsInputDto.
 */
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class MetaTagsInputDtoType : InputObjectType<MetaTagsInputDto>
{
	protected override void Configure(IInputObjectTypeDescriptor<MetaTagsInputDto> descriptor)
	{
		descriptor.Name("MetaTagsInput")
				  .Description("Input type for meta tags data, containing placeholder information.");

		descriptor.Field(f => f.PlaceHolder)
				  .Type<StringType>()  // Define the type as String
				  .Description("An optional placeholder value for meta tags.");
	}
}
