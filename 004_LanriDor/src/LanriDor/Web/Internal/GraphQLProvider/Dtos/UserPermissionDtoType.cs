/*
 * UserPermissionDto is a name and description pair, and UserPermissionDtoType publishes it as the
 * "UserPermission" object. Both fields are set as non-null strings with lowercase names, which
 * matches the required members.
 */
using System.Diagnostics.CodeAnalysis;
using HotChocolate.Types;
using HotChocolate.Types.Descriptors;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;
public class UserPermissionDto
{
    public required string Name { get; set; }
    public required string Description { get; set; }
}

[ExcludeFromCodeCoverage]
public class UserPermissionDtoType : ObjectType<UserPermissionDto>
{
    protected override void Configure(IObjectTypeDescriptor<UserPermissionDto> descriptor)
    {
        descriptor.Name("UserPermission").Description($"Represents the permissions assigned to a user.");

        // Type<NonNullType<StringType>> makes the schema promise a value, which the required
        // members back up.
        descriptor.Field(f => f.Name).Name("name").Type<NonNullType<StringType>>().Description("The name of the permission.");
        descriptor.Field(f => f.Description).Name("description").Type<NonNullType<StringType>>().Description("The description of the permission.");
    }
}
