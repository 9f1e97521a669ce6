/*
 * Pairs a list of per-item action results with the list of group inputs involved and publishes
 * both as the GroupsActionResult GraphQL type. Both lists are required members, so a result cannot
 * be created in an object initializer without setting them. The type declares only these two
 * fields and adds no custom resolvers.
 */
using System.Collections.Generic;
using Catalog.Model;
using HotChocolate;
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class GroupsActionResultDto  
{
    public required List<ActionResultDto> ActionResultDtoList { get; set; }
    public required List<GroupInputDto> GroupInputDtoList { get; set; }
}

public class GroupsActionResultDtoType : ObjectType<GroupsActionResultDto>
{
    protected override void Configure(IObjectTypeDescriptor<GroupsActionResultDto> descriptor)
    {
        descriptor.Name("GroupsActionResult")
            .Description(
                "Represents the outcome of an operation involving multiple groups, including success status and user details."
            );

        descriptor
            .Field(f => f.ActionResultDtoList)
            .Description("A list of action results for each user operation.");

        descriptor
            .Field(f => f.GroupInputDtoList )
            .Description("A list of group details involved in the operation.");
    }
}
