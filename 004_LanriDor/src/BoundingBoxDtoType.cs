/*
 * Publishes BoundingBoxDto as the GraphQL object "BoundingBoxDto", with four coordinate fields
 * whose types are inferred from the CLR properties.
 */
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class BoundingBoxDtoType : ObjectType<BoundingBoxDto>
{
    protected override void Configure(IObjectTypeDescriptor<BoundingBoxDto> descriptor)
    {
        descriptor
            .Name("BoundingBoxDto")
            .Description("Represents the coordinates of a rectangular bounding box.");

        // The rectangle is fixed by two opposite corners, top-left and bottom-right, so these four
        // values are all a client needs to place it.
        descriptor
            .Field(f => f.TopLeftX)
            .Description("The X-coordinate of the top-left corner of the bounding box.");

        descriptor
            .Field(f => f.TopLeftY)
            .Description("The Y-coordinate of the top-left corner of the bounding box.");

        descriptor
            .Field(f => f.BottomRightX)
            .Description("The X-coordinate of the bottom-right corner of the bounding box.");

        descriptor
            .Field(f => f.BottomRightY)
            .Description("The Y-coordinate of the bottom-right corner of the bounding box.");
    }
}
