/*
 * Declares the adapter-side enums for layer attribute types and for layer geometry kinds. Each
 * geometry kind carries a LocalizedName key for display.
 */
using System;
using Catalog.Model;
using Newtonsoft.Json.Linq;
using LanriDor.SFSDataAdapters;

namespace Catalog.Adapter
{
    /// <summary>
    /// The values are explicit and do not follow declaration order: String is 0, Unknown is -1, and
    /// MeshFeatureLayer stands apart at 20.
    /// </summary>
    public enum LayerAttributeType
    {
        Unknown = -1,
        Integer = 1, 
        String = 0,
        Double = 2,
        Date = 3,
        MeshFeatureLayer = 20
    }

    public enum LayerType
    {
        [LocalizedName("GeometryType_Unknown")]
        Unknown = 0,
        [LocalizedName("GeometryType_Point")]
        Point = 1,
        [LocalizedName("GeometryType_Line")]
        Line = 2,
        [LocalizedName("GeometryType_Polygon")]
        Polygon = 3,
        [LocalizedName("GeometryType_Collection")]
        Collection = 4,
        [LocalizedName("GeometryType_Multipoint")]
        Multipoint = 5,
        [LocalizedName("GeometryType_Multiline")]
        Multiline = 6,
        [LocalizedName("GeometryType_Multipolygon")]
        Multipolygon = 7,
        /// <summary>
        /// The raster and mesh kinds sit at 100, 110 and 200, well apart from the vector codes 0 to
        /// 7.
        /// </summary>
        [LocalizedName("GeometryType_Imagery")]
        Imagery = 100,
        [LocalizedName("GeometryType_Elevation")]
        Elevation = 110,
        [LocalizedName("GeometryType_Mesh")]
        Mesh = 200
    }
}
