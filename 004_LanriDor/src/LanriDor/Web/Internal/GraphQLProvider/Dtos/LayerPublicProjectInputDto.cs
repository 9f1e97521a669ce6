/*
 * Carries project layer IDs, associated layer IDs and the public-project flag to apply to them.
 */
using System.Collections.Generic;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class LayerPublicProjectInputDto
{
    public List<long> projectLayers { get; set; }
    public List<long> layerIds { get; set; }
    public bool isPublicProject { get; set; }
}
