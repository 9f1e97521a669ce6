/*
 * Adds descriptions to the three LayerFileTimeDto timestamps. There is no Name call, so the
 * GraphQL type name comes from HotChocolate's default naming.
 */
using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class LayerFileTimeDtoType : ObjectType<LayerFileTimeDto>
{
    protected override void Configure(IObjectTypeDescriptor<LayerFileTimeDto> descriptor)
    {
        descriptor.Description("Contains timestamps for file creation, last modification, and cache creation associated with a layer.");

        // The fields stay strings in the schema, so clients receive the text exactly as it was
        // placed in the DTO.
        descriptor.Field(f => f.FileCreated)
            .Description("Timestamp indicating when the file was initially created.");

        descriptor.Field(f => f.FileModified)
            .Description("Timestamp indicating the most recent modification of the file.");

        descriptor.Field(f => f.CacheCreated)
            .Description("Timestamp indicating when the cache was generated.");
    }
}
