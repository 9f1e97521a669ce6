/*
 * Maps the AccessEntitiesDto class to a GraphQL object type named "AccessEntitiesDto". It pairs
 * one entity id with six permission lists, split by target (sites, groups, users) and by read or
 * write. Configure runs when the schema is built, and each Field call binds one property to its
 * GraphQL type and description.
 */
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class AccessEntitiesDtoType : ObjectType<AccessEntitiesDto>
{
    protected override void Configure(IObjectTypeDescriptor<AccessEntitiesDto> descriptor)
    {
        descriptor
            .Name("AccessEntitiesDto")
            .Description("Represents access control entities, including read and write permissions for sites, groups, and users.");

        // EntityId is declared as a non-null Long, so the schema promises clients an id on every
        // object of this type.
        descriptor
            .Field(f => f.EntityId)
            .Type<NonNullType<LongType>>()
            .Description("The unique identifier of the entity.");

        // The list itself may be null, but NonNullType on the item means no element may be null,
        // and NameIdItemType fixes the shape of every element; the five lists below follow the
        // same pattern.
        descriptor.Field(f => f.SitesRead)
            .Type<ListType<NonNullType<NameIdItemType>>>()
            .Description("A list of sites with read access permissions.");

        descriptor
            .Field(f => f.SitesWrite)
            .Type<ListType<NonNullType<NameIdItemType>>>()
            .Description("A list of sites with write access permissions.");

        descriptor
              .Field(f => f.GroupsRead)
              .Type<ListType<NonNullType<NameIdItemType>>>()
            .Description("A list of groups with read access permissions.");

        descriptor
            .Field(f => f.GroupsWrite)
             .Type<ListType<NonNullType<NameIdItemType>>>()
            .Description("A list of groups with write access permissions.");

        descriptor
            .Field(f => f.UsersRead)
            .Type<ListType<NonNullType<NameIdItemType>>>()
            .Description("A list of users with read access permissions.");

        descriptor
            .Field(f => f.UsersWrite)
            .Type<ListType<NonNullType<NameIdItemType>>>()
            .Description("A list of users with write access permissions.");

    }
}
