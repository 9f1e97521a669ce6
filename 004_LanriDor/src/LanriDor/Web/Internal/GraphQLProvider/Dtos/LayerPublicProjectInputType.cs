/*
 * Defines the input type LayerPublicProjectInput, which fills LayerPublicProjectInputDto. Both ID
 * lists and the boolean flag are required.
 */
using HotChocolate.Types;
using System.Collections.Generic;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class LayerPublicProjectInputType : InputObjectType<LayerPublicProjectInputDto>
{
    protected override void Configure(IInputObjectTypeDescriptor<LayerPublicProjectInputDto> descriptor)
    {
        descriptor.Name("LayerPublicProjectInput");
        descriptor.Description("Input type for updating the public project status of layers.");

        // The non-null wrappers around the list and around each element require a list with no
        // nulls, which may be empty. For example, [4, 7] is accepted but [4, null] is rejected
        // during validation.
        descriptor.Field(t => t.projectLayers)
            .Type<NonNullType<ListType<NonNullType<LongType>>>>()
            .Description("List of project layer IDs to update.");

        descriptor.Field(t => t.layerIds)
            .Type<NonNullType<ListType<NonNullType<LongType>>>>()
            .Description("List of associated layer IDs to update.");

        descriptor.Field(t => t.isPublicProject)
            .Type<NonNullType<BooleanType>>()
            .Description("Boolean flag indicating if the project should be public.");
    }
}
