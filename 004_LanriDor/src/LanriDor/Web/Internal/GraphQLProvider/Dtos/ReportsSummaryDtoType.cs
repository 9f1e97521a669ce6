/*
 * Exposes ReportsSummaryDto as the GraphQL type Summary. Both ReportsResultDtoType and
 * ReportsSystemOperationsResultDtoType use this type for their summary field.
 */
using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class ReportsSummaryDtoType : ObjectType<ReportsSummaryDto>
    {
        protected override void Configure(IObjectTypeDescriptor<ReportsSummaryDto> descriptor)
        {
            descriptor.Name("Summary");
            descriptor.Description("Represents summary data for the reports.");

            // NumOfRecords infers as a non-null Long. The nullable long and int properties infer
            // as nullable Long and Int fields, so they may be null.
            descriptor.Field(t => t.NumOfRecords).Description("The total number of records.");
            descriptor.Field(t => t.DataStreamed).Description("The total amount of data streamed.");
            descriptor.Field(t => t.DataUploaded).Description("The total amount of data uploaded.");
            descriptor.Field(t => t.NumOfLayers).Description("The number of layers involved.");
            descriptor.Field(t => t.NumOfIPs).Description("The number of unique IPs.");
            descriptor.Field(t => t.NumOfSessions).Description("The number of unique session IDs.");
            descriptor.Field(t => t.NumOfUsers).Description("The number of users involved.");
        }
    }
}
