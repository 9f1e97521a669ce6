/*
 * Registers SystemOperationInputDto as a GraphQL input type named "Id". No fields are declared
 * here, so the schema takes them from the class's default binding.
 */
using HotChocolate.Types;
using HotChocolate.Types.Descriptors;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;
public class SystemOperationInputDtoType : InputObjectType<SystemOperationInputDto>
{
    protected override void Configure(IInputObjectTypeDescriptor<SystemOperationInputDto> descriptor)
    {
        descriptor.Name("Id").Description($"Represents the input for the last seen ID by the user.");
    }
}
