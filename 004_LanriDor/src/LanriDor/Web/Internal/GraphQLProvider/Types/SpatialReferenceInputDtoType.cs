using HotChocolate.Types;

using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Types;

/// <summary>
/// Represents the GraphQL input type for creating or updating spatial reference data.
/// </summary>
public class SpatialReferenceInputDtoType : InputObjectType<SpatialReferenceInputDto>
{
    /// <summary>
    /// Configures the GraphQL input type for <see cref="SpatialReferenceInputDto"/>.
    /// </summary>
    /// <param name="descriptor">The descriptor used to configure the input type.</param>
    protected override void Configure(IInputObjectTypeDescriptor<SpatialReferenceInputDto> descriptor)
    {
        // Input and output types need distinct schema names; reusing "SpatialReference" here would
        // clash with the object type.
        descriptor.Name("SpatialReferenceInput")
            .Description("Represents the input type for providing spatial reference data.");

        // Only description and WKT are described for input, so an identifier is not part of this
        // input shape as configured.
        descriptor.Field(f => f.Description)
                  .Description("A brief description of the spatial reference.");
        descriptor.Field(f => f.Wkt)
                  .Description("The Well-Known Text (WKT) representation, which defines the spatial reference system.");
    }
}
