/*
 * Maps CategoryInputDto to the GraphQL input type "CategoryInputDtoInputType", which lets a
 * request pass a category's name, parent and placement.
 */
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class CategoryInputDtoType : InputObjectType<CategoryInputDto>
{
    protected override void Configure(IInputObjectTypeDescriptor<CategoryInputDto> descriptor)
    {
        descriptor
            .Name("CategoryInputDtoInputType");
        descriptor
            .Description("Input type for category details");

        descriptor
            .Field(t => t.Name)
            .Description("The name of the category");

        descriptor
            .Field(t => t.ParentId)
            .Description("The identifier of the parent category");

        // Placement is given relative to neighbouring order ids, before or after them, rather than
        // as an absolute position.
        descriptor
            .Field(t => t.BeforeOrderId)
            .Description("The order identifier before which this category should be placed");

        descriptor
            .Field(t => t.AfterOrderId)
            .Description("The order identifier after which this category should be placed");
    }
}
