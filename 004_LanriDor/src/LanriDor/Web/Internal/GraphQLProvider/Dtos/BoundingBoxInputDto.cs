/*
 * Defines a rectangle given by its top-left and bottom-right corners, and registers it as the
 * GraphQL input type BoundingBoxInput with a description for each coordinate.
 */
using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class BoundingBoxInputDto
{
    /// <summary>
    /// All four coordinates are required members, so any object initializer must set each one. No
    /// ordering between the two corners is enforced here.
    /// </summary>
    public required double TopLeftX { get; set; }

    public required double TopLeftY { get; set; }

    public required double BottomRightX { get; set; }

    public required double BottomRightY { get; set; }
}

public class BoundingBoxInputDtoType : InputObjectType<BoundingBoxInputDto>
{
    protected override void Configure(
        IInputObjectTypeDescriptor<BoundingBoxInputDto> descriptor)
    {
        // Clients use the name BoundingBoxInput in their queries, so renaming it changes the
        // public schema.
        descriptor
            .Name("BoundingBoxInput")
            .Description("Input type for bounding box data.");

        descriptor
            .Field(f => f.TopLeftX)
            .Description("The X coordinate of the top-left corner of the bounding box.");

        descriptor
            .Field(f => f.TopLeftY)
            .Description("The Y coordinate of the top-left corner of the bounding box.");

        descriptor
            .Field(f => f.BottomRightX)
            .Description("The X coordinate of the bottom-right corner of the bounding box.");

        descriptor
            .Field(f => f.BottomRightY)
            .Description("The Y coordinate of the bottom-right corner of the bounding box.");
    }
}
