/*
 * Holds a source's extent and two spatial references, and SourceGeoInformationDtoType exposes them
 * as the "SourceGeoInformation" output object. Every member is nullable, so each field can come
 * back null.
 */
using System.Diagnostics.CodeAnalysis;
using HotChocolate.Types;
using HotChocolate.Types.Descriptors;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;
public class SourceGeoInformationDto
{
    public BoundingBoxDto? BoundingBox { get; set; }
    /// <summary>
    /// Both this and SpatialReference use SpatialReferenceDto, so their GraphQL shape is the same.
    /// </summary>
    public SpatialReferenceDto? ProjectionSource { get; set; }
    public SpatialReferenceDto? SpatialReference { get; set; }
}

/// <summary>
/// Keeps this schema-only configuration class out of code coverage reports.
/// </summary>
[ExcludeFromCodeCoverage]
public class SourceGeoInformationDtoType : ObjectType<SourceGeoInformationDto>
{
    protected override void Configure(IObjectTypeDescriptor<SourceGeoInformationDto> descriptor)
    {
        descriptor.Name("SourceGeoInformation").Description("Represents geographical information related to a data source.");

        descriptor.Field(f => f.BoundingBox).Description("The bounding box that defines the geographical extent of the source.");

        descriptor.Field(f => f.ProjectionSource).Description("The spatial reference system used in the source projection.");

        descriptor.Field(f => f.SpatialReference).Description("The spatial reference system associated with the source.");
    }
}
