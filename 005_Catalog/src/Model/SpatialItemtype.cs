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
        /// <summary>
        /// The types below are compared whole, never as flags: each takes its own code in the bits
        /// from 0x1 &lt;&lt; 25 up, so no group above holds them.
        /// </summary>
        LocalModel3DPackage = 0x1 << 25, // 3D model package, served as 3D tiles and scene layers
        Map3DPackage = 0x2 << 25, // i3s scene layer package
        LocalMap3DPackage = 0x3 << 25, // local 3D map package
        CesiumTileset = 0x4 << 25, // 3D tiles tileset
        EsriService = 0x5 << 25, // scene service
        Mesh_22G = 0x6 << 25, // mesh layer whose feature tables the catalog records (MeshFeatures)
        Mesh_23G = 0x7 << 25, // mesh layer whose feature tables the catalog records (MeshFeatures)

        // Catalog record types of the CSW service (its dc:type codes and the types GetRecords skips).
        Globe = 0x8 << 25,
        Geography = 0x9 << 25,
        GPX = 0xA << 25,
        Collection = 0xB << 25,
        MapProjection = 0xC << 25,
        FlatRaster = 0xD << 25,
        AGKLayer = 0xE << 25,
        Annotation = 0xF << 25,
        Tile = 0x10 << 25,
        Service = 0x11 << 25,
        Widget = 0x12 << 25,
        Camera = 0x13 << 25,
        Inaccessible = 0x14 << 25,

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
