/*
 * Wraps one ActionResultDto per operation and exposes the list as the
 * "SystemOperationsActionResult" output type.
 */
using HotChocolate.Types;
using HotChocolate.Types.Descriptors;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;
public class SystemOperationsActionResultDto
{
    public required List<ActionResultDto> ActionResultDtoList { get; set; }

}

public class SystemOperationsActionResultDtoType : ObjectType<SystemOperationsActionResultDto>
{
    protected override void Configure(IObjectTypeDescriptor<SystemOperationsActionResultDto> descriptor)
    {
        descriptor.Name("SystemOperationsActionResult")
            .Description($"Represents the outcome of an operation involving system operations");

        // A non-null list of non-null items: clients always get an array, and none of its entries
        // is null.
        descriptor.Field(f => f.ActionResultDtoList).Type<NonNullType<ListType<NonNullType<ObjectType<ActionResultDto>>>>>()
            .Description("A list of action results for each operation.");
    }
}
