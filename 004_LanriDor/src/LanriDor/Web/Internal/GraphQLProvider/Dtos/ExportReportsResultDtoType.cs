/*
 * Maps the report export result to a HotChocolate GraphQL object type named ExportReportsResult.
 * It describes the three properties and binds each one to the String scalar.
 */
using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;
public class ExportReportsResultDtoType : ObjectType<ExportReportsResultDto>
{
    protected override void Configure(IObjectTypeDescriptor<ExportReportsResultDto> descriptor)
    {
        descriptor.Name("ExportReportsResult");
        descriptor.Description("Represents the result of initiating a report export, including the export ID, status endpoint, and optional error message.");
        // Type<StringType>() leaves each field nullable in the schema, so a client can receive
        // null for exportId or exportStatusUrl, not only for errorMessage.
        descriptor.Field(t => t.ExportId).Name("exportId").Description("The unique ID of the export process.").Type<StringType>();
        descriptor.Field(t => t.ExportStatusUrl).Name("exportStatusUrl").Description("The endpoint to check the status of the export.").Type<StringType>();
        descriptor.Field(t => t.ErrorMessage).Name("errorMessage").Description("Error message, if any.").Type<StringType>();
    }
}
