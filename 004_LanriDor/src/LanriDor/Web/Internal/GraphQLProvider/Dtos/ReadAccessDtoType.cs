/*
 * Exposes ReadAccessDto as a GraphQL input type so clients can send lists of site, group and user
 * IDs.
 */
using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    /// <summary>
    /// Represents the input type for read access configuration, used within GraphQL.
    /// </summary>
    public class ReadAccessDtoType : InputObjectType<ReadAccessDto>
    {
        protected override void Configure(IInputObjectTypeDescriptor<ReadAccessDto> descriptor)
        {
            // ReadAccessTypeInputDtoType also uses the name ReadAccessInput, but it binds
            // ViewAccessTypeInputDto instead of this DTO.
            descriptor.Name("ReadAccessInput")
                .Description("Defines input for configuring read access, including entities allowed to read the associated resource.");

            // No explicit types are set here, so HotChocolate infers them from List<long>?. The
            // whole list may be omitted or sent as null.
            descriptor.Field(f => f.SiteReadEntities)
                .Description("A list of IDs representing sites granted read access.");
            descriptor.Field(f => f.GroupReadEntities)
                .Description("A list of IDs representing groups granted read access.");
            descriptor.Field(f => f.UserReadEntities)
                .Description("A list of IDs representing users granted read access.");
        }
    }
}
