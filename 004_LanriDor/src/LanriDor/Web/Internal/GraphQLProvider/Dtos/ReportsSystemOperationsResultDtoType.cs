/*
 * Maps ReportsSystemOperationsResultDto to the GraphQL type ReportsSystemOperationsResult. It
 * exposes the operation rows, the shared Summary type, metadata and an error message.
 */
using HotChocolate.Types;
using IxvaTo.Common;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class ReportsSystemOperationsResultDtoType : ObjectType<ReportsSystemOperationsResultDto>
    {
        protected override void Configure(IObjectTypeDescriptor<ReportsSystemOperationsResultDto> descriptor)
        {
            descriptor.Name("ReportsSystemOperationsResult");

            // The list itself is nullable, but each entry is non-null. A null entry returned at
            // runtime causes a field error.
            descriptor.Field(f => f.ReportsSystemOperationsDtoList)
                .Type<ListType<NonNullType<ReportsSystemOperationsDtoType>>>()
                .Description("List of system operations reports.");

            // SummaryDto is initialized to a new instance in the DTO. It is still declared
            // nullable here.
            descriptor.Field(f => f.SummaryDto)
                .Type<ReportsSummaryDtoType>()
                .Description("Summary of the system operations report data.");
            
            descriptor.Field(f => f.Metadata)
                .Name("metadata")
                .Description("Metadata information for the system operations reports, including translations and column mappings.")
                .Type<MetadataType>();

            descriptor.Field(f => f.ErrorMessage)
                .Type<StringType>()
                .Description("Error message if an error occurred while fetching reports.");
        }
    }
}
