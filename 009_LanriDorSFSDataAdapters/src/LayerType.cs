using System.Drawing;

namespace LanriDor.SFSDataAdapters
{
  /// <summary>
  /// Represents data type of layer
  /// </summary>
  public enum LayerType
  {
    /// <summary>
    /// No type (not applicable now)
    /// </summary>
    [LocalizedNameAttribute("GeometryType_Unknown")]
    Unknown = 0,

    /// <summary>
    /// Layer with Point geometry
    /// </summary>
    [LocalizedNameAttribute("GeometryType_Point")]
    Point = 1,

    /// <summary>
    /// Layer with Line geometry
    /// </summary>
    [LocalizedNameAttribute("GeometryType_Line")]
    Line = 2,

    /// <summary>
    /// Layer with polygon geometry
    /// </summary>
    [LocalizedNameAttribute("GeometryType_Polygon")]
    Polygon = 3,
    

    /// <summary>
    /// Layer with collection geometry
    /// </summary>
    [LocalizedNameAttribute("GeometryType_Collection")]
    Collection = 4,

    /// <summary>
    /// Layer with Point geometry with multigeometries
    /// </summary>
    [LocalizedNameAttribute("GeometryType_Multipoint")]
    Multipoint = 5,

    /// <summary>
    /// Layer with Line geometry with multigeometries
    /// </summary>
    [LocalizedNameAttribute("GeometryType_Multiline")]
    Multiline = 6,

    /// <summary>
    /// Layer with multypolygon geometry
    /// </summary>
    [LocalizedNameAttribute("GeometryType_Multipolygon")]
    Multipolygon = 7,


    /// <summary>
    /// Image layer (jpg/png/...)
    /// </summary>
    [LocalizedNameAttribute("GeometryType_Imagery")]
    Imagery = 100,

    /// <summary>
    /// Elevation layer (dted)
    /// </summary>
    [LocalizedNameAttribute("GeometryType_Elevation")]
    Elevation = 110,

    /// <summary>
    /// Mesh layer (flt)
    /// </summary>
    [LocalizedNameAttribute("GeometryType_Mesh")]
    Mesh = 200,


  }
}
