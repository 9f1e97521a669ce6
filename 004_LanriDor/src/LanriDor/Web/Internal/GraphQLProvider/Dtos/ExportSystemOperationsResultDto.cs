/*
 * Holds the ID, status URL and optional error message returned when a system operations export
 * starts.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class ExportSystemOperationsResultDto
{
    public string ExportId { get; set; }

    public string ExportStatusUrl { get; set; }
    
    public string? ErrorMessage { get; set; }
}
