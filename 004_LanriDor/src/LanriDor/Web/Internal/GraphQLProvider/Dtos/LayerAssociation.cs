using System.Collections.Generic;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents a requested layer and its associated layers.
/// </summary>
public class LayerAssociation
{
    /// <summary>
    /// Gets or sets the requested layer ID.
    /// </summary>
    public long LayerId { get; set; }

    /// <summary>
    /// Gets or initializes the list of associated layers for the requested layer.
    /// </summary>
    public List<LayerAccessDto> AssociatedLayers { get; set; } = new();
}
