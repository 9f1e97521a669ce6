using HotChocolate.Types;

using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Types;

/// <summary>
/// Defines the GraphQL object type for SpatialReferenceDto, representing spatial reference data.
/// </summary>
public class SpatialReferenceDtoType : ObjectType<SpatialReferenceDto>
{
    /// <summary>
    /// Configures the GraphQL schema for the SpatialReferenceDto object type.
    /// </summary>
    /// <param name="descriptor">Descriptor for configuring the object type.</param>
    protected override void Configure(IObjectTypeDescriptor<SpatialReferenceDto> descriptor)
    {
        // The schema name replaces the CLR name, so clients query "SpatialReference" and renaming
        // it here breaks existing queries and fragments.
        descriptor.Name("SpatialReference")
            .Description("Represents the spatial reference information, including WKT and EPSG details.");

        // Only the fields listed below are described; HotChocolate's default implicit binding may
        // still expose other public members of the DTO.
        descriptor.Field(f => f.Id)
            .Description("The unique identifier of the spatial reference.");
        descriptor.Field(f => f.Description)
            .Description("A brief description of the spatial reference.");
        descriptor.Field(f => f.Wkt)
            .Description("The Well-Known Text (WKT) representation of the spatial reference.");
        descriptor.Field(f => f.IsLatLon)
            .Description("Indicates whether the spatial reference uses latitude and longitude coordinates.");
        descriptor.Field(f => f.IsFullWkt)
            .Description("Indicates whether the spatial reference contains the full WKT definition.");
        // Descriptions are schema text only; nothing here enforces that an EPSG code is present or
        // matches the WKT.
        descriptor.Field(f => f.Epsg)
            .Description("The EPSG code associated with the spatial reference, if applicable.");
    }
}
