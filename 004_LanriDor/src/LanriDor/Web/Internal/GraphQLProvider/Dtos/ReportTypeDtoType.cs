/*
 * Exposes ReportTypeDto with both fields marked non-null. No Name call is made, so the schema name
 * follows HotChocolate's default naming.
 */
using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class ReportTypeDtoType : ObjectType<ReportTypeDto>
    {
        protected override void Configure(IObjectTypeDescriptor<ReportTypeDto> descriptor)
        {
            // Id and Name are nullable in C#. A null value at runtime becomes a GraphQL field
            // error because of NonNullType.
            descriptor.Field(t => t.Id)
                .Name("id")
                .Description("The unique identifier of the report type.")
                .Type<NonNullType<StringType>>();

            descriptor.Field(t => t.Name)
                .Name("name")
                .Description("The descriptive name of the report type.")
                .Type<NonNullType<StringType>>();
        }
    }
}
