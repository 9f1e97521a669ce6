/*
 * Input for renaming a category by its ID; the new Name may be null.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class RenameCategoryInputDto
    {
        public long Id { get; set; }
        public string? Name { get; set; }
    }
}
