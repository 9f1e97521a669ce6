/*
 * Input mirroring UserPermissionDto: both Name and Description must be set.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;
public class UserPermissionInputDto
{
    public required string Name { get; set; }
    public required string Description { get; set; }
}
