/*
 * Configures the GraphQL type ReportsSystemOperations for ReportsSystemOperationsDto. It gives
 * descriptions to the date, severity, operation type, operation, target site, operator user and
 * role, server IP, title and seen flag. Id, OperatorGroupName and ServerName have no Field call
 * here. Whether they appear in the schema depends on the schema's field binding behavior. All
 * field types are inferred from the C# properties, and nullable enums become nullable enum fields.
 */
using Catalog.Model;
using HotChocolate.Types;
using IxvaTo.Common;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class ReportsSystemOperationsDtoType : ObjectType<ReportsSystemOperationsDto>
    {
        protected override void Configure(IObjectTypeDescriptor<ReportsSystemOperationsDto> descriptor)
        {
            descriptor.Name("ReportsSystemOperations");

            // Date is a non-nullable DateTime, so this field is always present.
            descriptor.Field(f => f.Date)
                .Description("The date and time of the operation.");

            descriptor.Field(f => f.Severity)
                .Description("The severity of the operation.");

            descriptor.Field(f => f.OperationType)
                .Description("The type of operation (e.g., Operation, Violation).");

            descriptor.Field(f => f.Operation)
                .Description("The specific operation performed.");

            descriptor.Field(f => f.TargetSiteName)
                .Description("The site where the operation took place.");

            descriptor.Field(f => f.OperatorUserName)
                .Description("The user who performed the operation.");

            descriptor.Field(f => f.OperatorUserRole)
                .Description("The role of the user who performed the operation.");

            descriptor.Field(f => f.ServerIP)
                .Description("The server IP associated with the operation.");

            descriptor.Field(f => f.Title)
                .Description("The title associated with the operation.");

            // SeenByUser is a bool and maps to a non-null Boolean.
            descriptor.Field(f => f.SeenByUser)
                .Description("Indicates whether this operation has been seen by the current user.");
        }
    }
}
