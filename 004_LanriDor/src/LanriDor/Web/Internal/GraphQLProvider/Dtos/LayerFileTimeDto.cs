/*
 * Holds a layer's file creation, file modification and cache creation times as required strings.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class LayerFileTimeDto
{
    public required string FileCreated { get; set; }
    public required string FileModified { get; set; }
    public required string CacheCreated { get; set; }
}
