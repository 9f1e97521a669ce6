/*
 * Binds ViewAccessTypeInputDto to a GraphQL input named ReadAccessInput. The site, group and user
 * View properties are presented to clients as read-access ID lists. Unlike ReadAccessDtoType, it
 * states each list type explicitly.
 */
using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    /// <summary>
    /// Represents the input type for read access configuration, used within GraphQL.
    /// </summary>
    public class ReadAccessTypeInputDtoType : InputObjectType<ViewAccessTypeInputDto>
    {
        protected override void Configure(IInputObjectTypeDescriptor<ViewAccessTypeInputDto> descriptor)
        {
            descriptor.Name("ReadAccessInput")
                .Description("Defines the input for specifying entities with read access permissions.");

            // ListType<NonNullType<LongType>> lets the list itself be null or absent. A null
            // element inside it is rejected as invalid input before any resolver runs.
            descriptor.Field(f => f.SiteViewEntities)
                .Type<ListType<NonNullType<LongType>>>()
                .Description("A list of site entity IDs that are granted read access.");
            descriptor.Field(f => f.GroupViewEntities)
                .Type<ListType<NonNullType<LongType>>>()
                .Description("A list of group entity IDs that are granted read access.");
            descriptor.Field(f => f.UserViewEntities)
                .Type<ListType<NonNullType<LongType>>>()
                .Description("A list of user entity IDs that are granted read access.");
        }
    }
}
