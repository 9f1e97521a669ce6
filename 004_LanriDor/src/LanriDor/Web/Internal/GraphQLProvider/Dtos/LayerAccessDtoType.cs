using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using Catalog.Model;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Defines the schema for the LayerAccess type.
/// </summary>
public class LayerAccessDtoType : ObjectType<LayerAccessDto>
{
    /// <summary>
    /// Maps only the three members of LayerAccessDto, so the schema type is named LayerAccess.
    /// </summary>
    protected override void Configure(IObjectTypeDescriptor<LayerAccessDto> descriptor)
    {
        // Configure the type name and description.
        descriptor.Name("LayerAccess");
        descriptor.Description("Represents a layer's access permissions.");

        // Configure the fields to be exposed in the GraphQL schema.
        descriptor.Field(t => t.LayerId)
            .Description("The unique ID of the layer.");

        descriptor.Field(t => t.LayerName)
            .Description("The name of the layer.");

        // Exposed through the schema mapping of PublishLevelType.
        descriptor.Field(t => t.ViewAccess)
            .Description("The view access level of the layer.");
    }
}
