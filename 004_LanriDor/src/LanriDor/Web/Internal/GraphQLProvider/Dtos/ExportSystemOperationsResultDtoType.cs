/*
 * Exposes ExportSystemOperationsResultDto as the GraphQL object type ExportSystemOperationsResult.
 * It gives each of its three properties an explicit camelCase field name and the String scalar.
 */
using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;
public class ExportSystemOperationsResultDtoType : ObjectType<ExportSystemOperationsResultDto>
{
    protected override void Configure(IObjectTypeDescriptor<ExportSystemOperationsResultDto> descriptor)
    {
        // The schema name drops the Dto suffix of the CLR class, so client queries and fragments
        // must use ExportSystemOperationsResult.
        descriptor.Name("ExportSystemOperationsResult");
        descriptor.Description("Represents the result of initiating a system operations export, including the export ID, status endpoint, and optional error message.");
        descriptor.Field(t => t.ExportId).Name("exportId").Description("The unique ID of the export process.").Type<StringType>();
        descriptor.Field(t => t.ExportStatusUrl).Name("exportStatusUrl").Description("The endpoint to check the status of the export.").Type<StringType>();
        descriptor.Field(t => t.ErrorMessage).Name("errorMessage").Description("Error message, if any.").Type<StringType>();
    }
}
