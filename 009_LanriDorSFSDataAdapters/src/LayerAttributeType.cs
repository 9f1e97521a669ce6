using System;

namespace LanriDor.SFSDataAdapters
{
  /// <summary>
  /// Contains supported attribute types
  /// </summary>
  public enum LayerAttributeType
  {
    /// <summary>
    /// Not supported type
    /// </summary>
    Unknown = -1,
    /// <summary>
    /// Integer value
    /// </summary>
    Integer = 1,
    /// <summary>
    /// String value
    /// </summary>
    String = 0,
    /// <summary>
    /// Double value
    /// </summary>
    Double = 2,
    /// <summary>
    /// Date value
    /// </summary>
    Date = 3,
    /// <summary>
    /// Its value of 20 stands apart from the other members, which run from -1 to 3. It is not a
    /// scalar field type. Code that switches over attribute types needs a separate case for it.
    /// </summary>
    MeshFeatureLayer = 20
  }
}
