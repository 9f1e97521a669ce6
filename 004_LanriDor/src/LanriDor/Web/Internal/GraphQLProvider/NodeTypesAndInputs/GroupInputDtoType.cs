/*
 * Declares GroupInput, the GraphQL input type clients use to send group data, bound to
 * GroupInputDto. Hot Chocolate deserializes incoming arguments of this type into a GroupInputDto
 * using the six fields declared here. Clients write the explicit name in operation variable
 * declarations, so changing it breaks existing operations. Each field lambda ties a schema field
 * to a DTO property, so property changes must be mirrored here.
 */
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.NodeTypesAndInputs
{
    public class GroupInputDtoType : InputObjectType<GroupInputDto>
    {
        protected override void Configure(IInputObjectTypeDescriptor<GroupInputDto> descriptor)
        {
            descriptor.Name("GroupInput").Description("Input type for group data.");
            descriptor
                .Field(f => f.SiteName)
                .Description("The name of the site associated with the group.");

            descriptor
                .Field(f => f.Name)
                .Description("The name of the group.");

            descriptor
                .Field(f => f.Description)
                .Description("The description of the group.");

            descriptor
                .Field(f => f.UploadDataSourceId)
                .Description("The ID of the data source for uploads associated with the group.");

            descriptor
                .Field(f => f.IsActive)
                .Description("Indicates whether the group is active.");

            descriptor
                .Field(f => f.ExpirationDate)
                .Description("The expiration date of the group's operation.");
        }
    }
}
