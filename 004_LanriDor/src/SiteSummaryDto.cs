using System.Collections.Generic;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using IxvaTo.Common;

/// <summary>
/// Holds a summary of sites, including the total count, site details and metadata.
/// </summary>
public class SiteSummaryDto
{
    /// <summary>
    /// The total number of sites.
    /// </summary>
    public long TotalSites { get; set; }

    /// <summary>
    /// The detailed site information.
    /// </summary>
    public required List<SiteDto> SiteDtoList { get; set; }

    /// <summary>
    /// Metadata associated with the summary.
    /// </summary>
    public Metadata Metadata { get; set; }

    /// <summary>
    /// The total file size used across all sites.
    /// </summary>
    public long TotalFileSize { get; set; }

    /// <summary>
    /// Error messages encountered while building the summary.
    /// </summary>
    public List<string> ErrorMessages { get; set; } = new List<string>();
}
