using HotChocolate.Types;
using System.Collections.Generic;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Defines the schema for the LayerAssociation type.
/// </summary>
public class LayerAssociationType : ObjectType<LayerAssociation>
{
    /// <summary>
    /// Pairs a requested layer with the layers associated with it.
    /// </summary>
    protected override void Configure(IObjectTypeDescriptor<LayerAssociation> descriptor)
    {
        // Configure the type name and description.
        descriptor.Name("LayerAssociation");
        descriptor.Description("Represents a requested layer and its associated layers.");

        // Configure the fields to be exposed in the GraphQL schema.
        descriptor.Field(t => t.LayerId)
            .Description("The requested layer ID.")
            .Type<NonNullType<LongType>>();

        // The list and its items are nullable in the schema; the C# list starts empty rather than
        // null.
        descriptor.Field(t => t.AssociatedLayers)
            .Description("List of associated layers for the requested layer.")
            .Type<ListType<LayerAccessDtoType>>();
    }
}
