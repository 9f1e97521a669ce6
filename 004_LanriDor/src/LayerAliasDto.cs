/*
 * Carries the outcome of a batch operation on layer aliases and exposes it as the
 * LayerAliasInputActionResult GraphQL type. It holds one list of per-operation action results and
 * one list of the affected alias records, and both must be set when the object is created.
 */
using System.Collections.Generic;
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class LayerAliasInputActionResultDto
{
    public required List<ActionResultDto> ActionResultDtoList { get; set; }
    public required List<LayerAliasDto> LayerAliasDtoList { get; set; }
}

public class LayerAliasInputActionResultDtoType : ObjectType<LayerAliasInputActionResultDto>
{
    protected override void Configure(IObjectTypeDescriptor<LayerAliasInputActionResultDto> descriptor)
    {
        descriptor.Name("LayerAliasInputActionResult")
            .Description(
                "Describes the outcome of operations on multiple layer aliases, including success status and associated details."
            );

        descriptor
            .Field(f => f.ActionResultDtoList)
            .Description("A collection of action results representing the outcome of individual user operations.")
            .Type<ListType<ObjectType<ActionResultDto>>>();

        descriptor
            .Field(f => f.LayerAliasDtoList)
            .Description("A collection of layer alias details related to the executed operation.")
            .Type<ListType<ObjectType<LayerAliasDto>>>();
    }
}
