/*
 * Maps OverviewResultDto to the GraphQL type OverviewResult. The result can hold the global
 * overview, the current site's overview, or both. Each is typed with OverviewDtoType.
 */
using HotChocolate.Types;
using IxvaTo.Common;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class OverviewResultDtoType : ObjectType<OverviewResultDto>
    {
        protected override void Configure(IObjectTypeDescriptor<OverviewResultDto> descriptor)
        {
            descriptor.Name("OverviewResult");
            descriptor.Description("Represents overview data for the server, the current site, or both.");

            // Both overview fields use OverviewDtoType without NonNullType. Either scope can
            // therefore come back as null when it was not filled.
            descriptor.Field(t => t.GlobalOverviewDto)
                .Name("globalOverviewDto")
                .Description("Overview data for all sites (global scope).")
                .Type<OverviewDtoType>();

            descriptor.Field(t => t.SiteOverviewDto)
                .Name("siteOverviewDto")
                .Description("Overview data for the current site.")
                .Type<OverviewDtoType>();

            // MetadataType comes from IxvaTo.Common and is nullable, like the Metadata property it
            // exposes.
            descriptor.Field(t => t.Metadata)
                .Name("metadata")
                .Description("Metadata information for the reports, including translations and column mappings.")
                .Type<MetadataType>();

            descriptor.Field(t => t.ErrorMessage)
                .Name("errorMessage")
                .Description("Error message, if any.")
                .Type<StringType>();
        }
    }
}
