/*
 * Maps ReportsResultDto to the GraphQL type ReportsResult. It exposes a non-null list of
 * ReportsDataDtoType rows, a nullable summary, metadata and an error message. The rows are
 * declared non-null. The DTO initializes that list to an empty list, which keeps the declaration
 * met unless code sets it to null.
 */
using HotChocolate.Types;
using IxvaTo.Common;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class ReportsResultDtoType : ObjectType<ReportsResultDto>
    {
        protected override void Configure(IObjectTypeDescriptor<ReportsResultDto> descriptor)
        {
            // Set the name for the GraphQL type
            descriptor.Name("ReportsResult");
            descriptor.Description("Represents the result of the GetDataReports query, including report data, summary, and any error message.");

            // Configure the ReportsDataDtoList field
            descriptor.Field(t => t.ReportsDataDtoList)
                .Name("reportsDataDtoList")
                .Description("The list of reports data.")
                .Type<NonNullType<ListType<NonNullType<ReportsDataDtoType>>>>();

            // Configure the SummaryDto field
            descriptor.Field(t => t.SummaryDto)
                .Name("summaryDto")
                .Description("The summary data for the reports.")
                .Type<ReportsSummaryDtoType>();

            // Metadata uses MetadataType from IxvaTo.Common and stays nullable, so results without
            // metadata remain valid.
            descriptor.Field(t => t.Metadata)
                .Name("metadata")
                .Description("Metadata information for the reports, including translations and column mappings.")
                .Type<MetadataType>();

            // Configure the ErrorMessage field
            descriptor.Field(t => t.ErrorMessage)
                .Name("errorMessage")
                .Description("Error message, if any.")
                .Type<StringType>();
        }
    }
}
