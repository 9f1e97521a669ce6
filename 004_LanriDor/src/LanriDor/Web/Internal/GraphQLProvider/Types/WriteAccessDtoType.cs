using HotChocolate.Types;

using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Types
{
    /// <summary>
    /// Represents the GraphQL object type for WriteAccessDto.
    /// </summary>
    public class WriteAccessDtoType : ObjectType<WriteAccessDto>
    {
        /// <summary>
        /// Configures the GraphQL object type for WriteAccessDto.
        /// </summary>
        /// <param name="descriptor">The descriptor used to configure the object type.</param>
        protected override void Configure(IObjectTypeDescriptor<WriteAccessDto> descriptor)
        {
            // Declared in a block namespace unlike the other types; the schema name "WriteAccess"
            // is what clients see.
            descriptor.Name("WriteAccess")
                .Description("Defines write access permissions for sites, groups, and users.");

            // Each list holds IDs of one entity kind; the three lists are independent and may each
            // be empty.
            descriptor.Field(f => f.SiteWriteEntities)
                .Description("List of site IDs with write access.");
            descriptor.Field(f => f.GroupWriteEntities)
                .Description("List of group IDs with write access.");
            descriptor.Field(f => f.UserWriteEntities)
                .Description("List of user IDs with write access.");
        }
    }
}
