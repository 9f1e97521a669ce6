using System.Collections.Generic;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Holds the outcome of an operation performed on multiple sites.
/// </summary>
public class SiteActionResultDto
{
    /// <summary>
    /// The action results for each site operation.
    /// </summary>
    public required List<ActionResultDto> ActionResultDtoList { get; set; }

    /// <summary>
    /// The sites involved in the operation.
    /// </summary>
    public required List<SiteDto> SiteDtoList { get; set; }
}
