/*
 * Exposes PermissionDto as the GraphQL object "Permission" with a required 64-bit Id and a
 * required string Name.
 */
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class PermissionDtoType : ObjectType<PermissionDto>
{
    protected override void Configure(IObjectTypeDescriptor<PermissionDto> descriptor)
    {
        descriptor.Name("Permission")
                  .Description("Represents permission data, including ID and name details.");

        descriptor.Field(f => f.Id)
                  .Type<NonNullType<LongType>>()
                  .Description("The unique identifier of the permission.");

        // If the resolved Name is null, the non-null declaration makes execution report an error
        // for this field.
        descriptor.Field(f => f.Name)
                  .Type<NonNullType<StringType>>()
                  .Description("The descriptive name of the permission.");
    }
}
