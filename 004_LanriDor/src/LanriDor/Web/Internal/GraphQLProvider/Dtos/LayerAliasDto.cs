/*
 * Describes one layer alias returned to clients. Only Id must be set at construction, and
 * IsDeleted may be null.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class LayerAliasDto
{
    public required long Id { get; set; }
    public string? Name { get; set; }
    public long Seq { get; set; }
    public long SiteId { get; set; }
    public bool IsGlobalAlias { get; set; }
    public bool? IsDeleted { get; set; }
}
