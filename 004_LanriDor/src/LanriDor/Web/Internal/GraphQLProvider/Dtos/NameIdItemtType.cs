/*
 * Defines a minimal ID-and-name DTO and its GraphQL type, with both fields non-null. The schema
 * type name comes from HotChocolate defaults.
 */
using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class NameIdItemDto
{
    public required long Id { get; set; }
    public required string Name { get; set; }
}

public class NameIdItemType : ObjectType<NameIdItemDto>
{
    protected override void Configure(IObjectTypeDescriptor<NameIdItemDto> descriptor)
    {
        descriptor.Field(t => t.Id).Type<NonNullType<LongType>>();
        descriptor.Field(t => t.Name).Type<NonNullType<StringType>>();
    }
}
