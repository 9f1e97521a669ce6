/*
 * Carries group fields sent by a client. Nullable members may be left unset, while
 * UploadDataSourceId and IsActive fall back to 0 and false if never assigned.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class GroupInputDto
{
    public long? Id { get; set; }
    public string? SiteName { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public long UploadDataSourceId { get; set; }
    public bool IsActive { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public ResourceLimitsDto ResourceLimits { get; set; }
}
