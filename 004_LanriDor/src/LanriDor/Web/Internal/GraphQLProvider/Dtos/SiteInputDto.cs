/*
 * Input shape for a site. Only Name and ResourceLimits must be given; the other fields are
 * nullable and may be omitted.
 */
#nullable enable
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class SiteInputDto
{
    public required string Name { get; set; }
    public string? Description { get; set; }
    public bool? IsDefault { get; set; }
    public bool? IsActive { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public bool? IsTefPlusAllowed { get; set; }
    public bool? IsPublicProjectAllowed { get; set; }
    public required ResourceLimitsInputDto ResourceLimits { get; set; }
}
