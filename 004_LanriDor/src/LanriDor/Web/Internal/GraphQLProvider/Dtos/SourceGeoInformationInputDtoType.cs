/*
 * Binds SourceGeoInformationInputDto to the input type GeoInformationInput, so queries use that
 * name rather than the class name.
 */
using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class SourceGeoInformationInputDtoType : InputObjectType<SourceGeoInformationInputDto>
{
    protected override void Configure(IInputObjectTypeDescriptor<SourceGeoInformationInputDto> descriptor)
    {
        descriptor.Name("GeoInformationInput")
                  .Description("Input type for geographical information.");

        // Neither field sets its type explicitly, so each GraphQL type follows the type registered
        // for BoundingBoxDto or SpatialReferenceInputDto.
        descriptor.Field(f => f.BoundingBox)
                  .Description("The bounding box defining the geographical extent of the input source.");

        descriptor.Field(f => f.ProjectionSource)
                  .Description("The spatial reference system used for the input source projection.");
    }
}
