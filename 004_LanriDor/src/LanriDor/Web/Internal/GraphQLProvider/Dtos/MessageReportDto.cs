/*
 * Holds a message report's title and text, plus an error message field.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class MessageReportDto
{
    public string? Title { get; set; }
    public string? Message { get; set; }
    public string ErrorMessage { get; set; }
}
