/*
 * Holds id lists for site, group and user write entities; each list may be null.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;
public class WriteAccessDto
{
    public List<long>? SiteWriteEntities { get; set; }
    public List<long>? GroupWriteEntities { get; set; }
    public List<long>? UserWriteEntities { get; set; }
}
