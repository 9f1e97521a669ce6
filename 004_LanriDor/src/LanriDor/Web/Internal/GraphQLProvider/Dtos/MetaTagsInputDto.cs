/*
 * Input type that carries a single PlaceHolder string and nothing else.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class MetaTagsInputDto
{
    public string PlaceHolder { get; set; }
}
