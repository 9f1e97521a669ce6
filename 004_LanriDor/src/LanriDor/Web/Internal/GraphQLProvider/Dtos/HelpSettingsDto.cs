/*
 * Bundles help-link settings with an error message for a single GraphQL response.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class HelpSettingsDto
{
    public bool AllowExternalLinks { get; set; }
    public string KnowledgeBaseURL { get; set; }
    public string VideoTutorialsURL { get; set; }
    public string ErrorMessage { get; set; }
}
