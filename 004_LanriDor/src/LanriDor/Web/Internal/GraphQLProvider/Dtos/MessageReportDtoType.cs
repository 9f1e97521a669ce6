/*
 * Describes MessageReportDto through GraphQL.NET's ObjectGraphType under the schema name
 * MessageReportDto. The fields are configured in the constructor rather than in a HotChocolate
 * Configure override.
 */
using GraphQL.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;
public class MessageReportDtoType : ObjectGraphType<MessageReportDto>
{
    public MessageReportDtoType()
    {
        Name = "MessageReportDto";
        Field(x => x.Title).Description("The title of the message report");
        Field(x => x.Message).Description("The message content of the report");
        Field(t => t.ErrorMessage).Description("Error message, if any.");
    }
}
