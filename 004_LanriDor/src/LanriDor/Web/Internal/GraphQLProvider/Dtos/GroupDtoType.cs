/*
 * Exposes GroupDto as the GraphQL type Group and attaches a description to each property. Site,
 * UploadDataSource and ResourceLimits are nested objects, and each resolves through the GraphQL
 * type registered for its own CLR type.
 */
using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;
public class GroupDtoType : ObjectType<GroupDto>
{
    protected override void Configure(IObjectTypeDescriptor<GroupDto> descriptor)
    {
        descriptor.Name("Group")
                  .Description("Represents a group entity with associated properties.");

        descriptor.Field(c => c.Id)
                  .Description("The unique identifier of the group.");

        descriptor.Field(c => c.Site)
                  .Description("The site associated with the group.");

        descriptor.Field(c => c.Name)
                  .Description("The name of the group.");

        descriptor.Field(c => c.Description)
                  .Description("The description of the group.");

        descriptor.Field(c => c.UploadDataSource)
                  .Description("The data source for uploads related to the group.");

        descriptor.Field(c => c.IsActive)
                  .Description("Indicates whether the group is active.");

        descriptor.Field(c => c.ExpirationDate)
                  .Description("The expiration date of the group.");

        // TotalFileSize is published under the field name storageUsed, so clients never see
        // totalFileSize. The value is passed through unchanged, so it must already be in MB when
        // the DTO is filled.
        descriptor.Field(c => c.TotalFileSize)
                  .Name("storageUsed")
                  .Description("The storage used by the group in MB.");

        descriptor.Field(c => c.ResourceLimits)
                  .Description("The resource limits associated with the group.");
    }
}
