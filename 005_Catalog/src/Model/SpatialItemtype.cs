using System;

namespace Catalog.Model
{
    /// <summary>
    /// Flag values; group members combine bits, so type checks should use masks.
    /// </summary>
    [Flags]
    [System.Runtime.InteropServices.ComVisible(true)]
    public enum SpatialItemType
    {
        Unsupported = 0,
        TerraBuilderProject = 0x1, //.tbproj
        Elevation = 0x1 << 1, //.ecw or other image, used as tb elevation (can be shared with SpatialItemType.Imagery)
        Imagery = 0x1 << 2, //.ecw, .jpg etc
        UnknownRaster = 0x1 << 3,//.ecw, .jpg etc.
       
        /// <summary>
        /// 0x7F0 covers bits 4 to 10, FeatureComplex through FeatureMultiPolygon.
        /// </summary>
        Feature = 0x7F0, // Any feature types 0x1 << 4 - 0x1 << ...
	    
        FeatureComplex = 0x1 << 4, // tbr
        FeaturePoint = 0x1 << 5, // shp (any containing/not containing Z, M, multi) or any spatial layers from a Spatial DB server
        FeatureMultiPoint = 0x1 << 6, // shp MultiPoint/M/Z layers or any spatial layers from a Spatial DB server
        FeatureLine = 0x1 << 7, // shp (any containing/not containing Z, M, multi) or any spatial layers from a Spatial DB server
        FeatureMultiLine = 0x1 << 8, // shp Multi/M/Z or any spatial layers from a Spatial DB server
        FeaturePolygon = 0x1 << 9, // shp (any containing/not containing Z, M, multi) or any spatial layers from a Spatial DB server
        FeatureMultiPolygon = 0x1 << 10, // shp or any spatial layers from a Spatial DB server
        
        TerraExplorerProject = 0x1 << 11, //.spj or server path of an spj, mts, or sph
        TerraExplorerProjectMobile = 0x1 << 12, //.spm or server path of an spm
        TerraExplorerProjectWeb = 0x1 << 13, //.sph or server path of an sph
        RasterComplex = 0x1 << 14, // tbc
        CityBuilderProject = 0x1 << 15, //tsp4b
        Mesh3DML = 0x1 << 16, // server folder containing collada, .tll
        MeshPhotoMesh = 0x1 << 17, // server folder containing meshes/OpenCTM + metadata.xml, .json
	    OSM = 0x1 << 18, // Open Street Maps exports either .shp or .pbf
        PointCloud = 0x1 << 19, // pod files for Dynamic service or sui files for Deepzoom service
        ResourcesFolder = 0x1 << 20, // for temporary storage during Import process
        KMZ = 0x1 << 21, // for temporary storage during Import process
        /// <summary>
        /// 0x3 &lt;&lt; 21 sets bits 21 and 22, so KML includes the KMZ bit; bit 23 is next free.
        /// </summary>
        KML = 0x3 << 21, // When checking time, its { kml, kmz }
        Open3DML = 0x1 << 23, // .o3dml
        Mesh3DGS = 0x1 << 24,  // .3dgs
        Mesh_22G = 0x1 << 25, // mesh layer whose feature tables the catalog records (MeshFeatures)
        Mesh_23G = 0x1 << 26, // mesh layer whose feature tables the catalog records (MeshFeatures)

        /// <summary>
        /// Catalog record types of the CSW service (its dc:type codes and the types GetRecords
        /// skips). They take the four top bits together, 0x1 &lt;&lt; 27 to 0xD &lt;&lt; 27, so no
        /// group above holds them.
        /// </summary>
        Globe = 0x1 << 27,
        Geography = 0x2 << 27,
        GPX = 0x3 << 27,
        Collection = 0x4 << 27,
        MapProjection = 0x5 << 27,
        FlatRaster = 0x6 << 27,
        AGKLayer = 0x7 << 27,
        Annotation = 0x8 << 27,
        Tile = 0x9 << 27,
        Service = 0xA << 27,
        Widget = 0xB << 27,
        Camera = 0xC << 27,
        Inaccessible = 0xD << 27,

        /// <summary>
        /// 0x800 | 0x1000 | 0x2000 | 0x600000 = 0x603800.
        /// </summary>
        TerraExplorerProjectAll = TerraExplorerProject | TerraExplorerProjectMobile | TerraExplorerProjectWeb | KML, // 0x603800
	    
        Project = TerraBuilderProject | TerraExplorerProject | RasterComplex, // 0x4801
	    Raster = Elevation | Imagery | UnknownRaster | RasterComplex, // 0x400E
	    
	    /// <summary>
	    /// 0x10000 | 0x20000 | 0x800000 = 0x830000.
	    /// </summary>
	    Mesh = Mesh3DML | MeshPhotoMesh | Open3DML, // 0x830000
        _3dml = Mesh, // because number starts on a number. Use this one in API calls
    }
}
