/*
 * Carries one group as returned to GraphQL clients. Every member marked required must be set in
 * each object initializer, while Description and TotalFileSize may stay null.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class GroupDto
{
    public long Id { get; set; }
    public required SiteDto Site { get; set; }
    public required string Name { get; set; }
    public string? Description { get; set; }
    public required DataSourceDto UploadDataSource { get; set; }
    public required bool IsActive { get; set; }
    public required DateTime ExpirationDate { get; set; }
    public required ResourceLimitsDto ResourceLimits { get; set; }
    public long? TotalFileSize { get; set; }
}
