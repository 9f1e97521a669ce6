using HotChocolate.Types;

using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Types;

/// <summary>
/// Represents the GraphQL input type for user permissions, defining the structure and description for UserPermissionInputDto.
/// </summary>
public class UserPermissionInputDtoType : InputObjectType<UserPermissionInputDto>
{
    /// <summary>
    /// Configures the GraphQL input type for UserPermissionInputDto, setting metadata such as name, description, and fields.
    /// </summary>
    /// <param name="descriptor">The descriptor used to configure the input object type.</param>
    protected override void Configure(IInputObjectTypeDescriptor<UserPermissionInputDto> descriptor)
    {
        // Named "UserPermissionInput" so it does not collide with any output permission type in
        // the schema.
        descriptor.Name("UserPermissionInput")
            .Description("Input type for user permission data.");

        // Uniqueness of the name is described, not enforced; duplicates must be rejected by the
        // resolver or store.
        descriptor.Field(f => f.Name)
            .Description("Unique identifier for the permission, serving as a distinct and meaningful reference.");
        // Only these two fields are described; any other DTO members remain bound by default.
        descriptor.Field(f => f.Description)
            .Description("Detailed explanation providing context and purpose of the specific permission.");
    }
}
