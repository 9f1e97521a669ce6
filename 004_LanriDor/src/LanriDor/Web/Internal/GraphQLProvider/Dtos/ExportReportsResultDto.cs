namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// GraphQL model for result of create export request
/// </summary>
public class ExportReportsResultDto
{
    /// <summary>
    /// Gets or sets the unique identifier of the export.
    /// </summary>
    public string? ExportId { get; set; }

    /// <summary>
    /// URL for the web portal to track the export status.
    /// </summary>
    public string? ExportStatusUrl { get; set; }

    /// <summary>
    /// Gets or sets the error message
    /// </summary>
    public string? ErrorMessage { get; set; }
}
