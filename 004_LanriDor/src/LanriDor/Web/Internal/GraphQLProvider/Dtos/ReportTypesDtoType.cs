/*
 * Maps ReportTypesDto to the GraphQL type ReportTypes. It exposes the report type list under the
 * field name reportTypes.
 */
using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class ReportTypesDtoType : ObjectType<ReportTypesDto>
    {
        protected override void Configure(IObjectTypeDescriptor<ReportTypesDto> descriptor)
        {
            descriptor.Name("ReportTypes");
            descriptor.Description("Represents the list of report types along with any error messages.");

            // Both the list and its entries are non-null, so a null list or null entry fails this
            // field.
            descriptor.Field(t => t.ReportTypesDtoList)
                .Name("reportTypes")
                .Description("A list of available report types.")
                .Type<NonNullType<ListType<NonNullType<ObjectType<ReportTypeDto>>>>>();

            // ErrorMessage is required in C#. Here it is still exposed as a nullable string.
            descriptor.Field(t => t.ErrorMessage)
                .Name("errorMessage")
                .Description("An error message if the report types could not be retrieved.")
                .Type<StringType>();
        }
    }
}
