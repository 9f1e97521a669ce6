/*
 * Input that carries one Id, which must be set when the object is created.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;
public class SystemOperationInputDto
{
    public required long Id { get; set; }
}
