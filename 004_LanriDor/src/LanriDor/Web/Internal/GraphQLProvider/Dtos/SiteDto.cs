/*
 * Holds a site's details for GraphQL output. A second class pairs the list of sites with a list of
 * action results in one response.
 */
#nullable enable
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class SiteDto
{
    public long Id { get; set; }
    public required string Name { get; set; }
    public required string Description { get; set; }
    public required bool IsDefault { get; set; }
    public required bool IsActive { get; set; }
    public required DateTime ExpirationDate { get; set; }
    public bool? IsTefPlusAllowed { get; set; }
    public bool? IsPublicProjectAllowed { get; set; }
    public required string PublicUrl { get; set; }
    public required ResourceLimitsDto ResourceLimits { get; set; }
    /// <summary>
    /// SiteDtoType exposes this as storageUsed. It is not required, so it is 0 when left unset.
    /// </summary>
    public long TotalFileSize { get; set; }
    public DateTime DateCreated { get; set; }
}

public class SiteDtoActionResultDto
{
    /// <summary>
    /// Both lists are required, so every object initializer must set them.
    /// </summary>
    public required List<ActionResultDto> ActionResultDtoList { get; set; }

    public required List<SiteDto> SiteDtoList { get; set; }
}
