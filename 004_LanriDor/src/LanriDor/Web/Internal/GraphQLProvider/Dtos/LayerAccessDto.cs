using Catalog.Model;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents the access permissions for a layer.
/// </summary>
public class LayerAccessDto
{
    /// <summary>
    /// Gets or sets the unique ID of the layer.
    /// </summary>
    public long LayerId { get; set; }

    /// <summary>
    /// Gets or sets the name of the layer.
    /// </summary>
    public string LayerName { get; set; }

    /// <summary>
    /// Gets or sets the view access level of the layer.
    /// </summary>
    public PublishLevelType ViewAccess { get; set; }
}
