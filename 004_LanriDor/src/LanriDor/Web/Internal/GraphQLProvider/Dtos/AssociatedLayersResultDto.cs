/*
 * Holds the associated-layers lookup result, or an error message when retrieval failed.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class AssociatedLayersResultDto
    {
        public List<LayerAssociation> LayersWithAssociations { get; set; } = new();
        public string? ErrorMessage { get; set; }
    }
}
