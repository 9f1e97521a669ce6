/*
 * Returns a layer's TbpInfo text together with an error message field.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class LayerTbpInfoDto
{
    public long? LayerId { get; set; }
    public string? TbpInfo { get; set; }
    public string ErrorMessage { get; set; }
}
