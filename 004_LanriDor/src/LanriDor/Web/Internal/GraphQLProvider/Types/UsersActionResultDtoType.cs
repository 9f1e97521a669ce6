using System.Collections.Generic;

using HotChocolate.Types;

using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Types;

/// <summary>
/// Holds the results of an operation on multiple users together with the affected users.
/// </summary>
public class UsersActionResultDto
{
    /// <summary>
    /// The action results for each user operation.
    /// </summary>
    public required List<ActionResultDto> ActionResultDtoList { get; set; }

    /// <summary>
    /// The users involved in the operation.
    /// </summary>
    public required List<UserDto> UserDtoList { get; set; }
}

/// <summary>
/// Represents the GraphQL object type for UsersActionResultDto, which includes lists of action results and user DTOs.
/// </summary>
public class UsersActionResultDtoType : ObjectType<UsersActionResultDto>
{
    /// <summary>
    /// Configures the GraphQL object type for UsersActionResultDto, defining its name, description, and fields.
    /// </summary>
    /// <param name="descriptor">The descriptor used to configure the GraphQL object type.</param>
    protected override void Configure(IObjectTypeDescriptor<UsersActionResultDto> descriptor)
    {
        // One result object covers the whole batch, so per-user outcomes are read from the two
        // lists rather than a single status.
        descriptor.Name("UsersActionResult")
            .Description("Represents the outcome of an operation involving multiple users, including success status and user details.");

        // Explicit non-null list of non-null items makes the schema promise no null entries; a
        // null in the list causes a field error at execution.
        descriptor.Field(f => f.ActionResultDtoList)
            .Type<NonNullType<ListType<NonNullType<ObjectType<ActionResultDto>>>>>()
            .Description("A list of action results for each user operation.");
        // The user list uses the same non-null wrapping; the required modifier on the DTO keeps
        // the list itself from being left unset at construction.
        descriptor.Field(f => f.UserDtoList)
            .Type<NonNullType<ListType<NonNullType<ObjectType<UserDto>>>>>()
            .Description("A list of user details involved in the operation.");
    }
}
