/*
 * Holds lookup tables that translate layer types, publish levels, catalog data source types and
 * message levels between enum names and localized display strings. Most properties build a new
 * dictionary on every read, so the strings follow the localization active at the moment of the
 * call. Only PublishLevelTypesByValue is built once and kept in a static field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Catalog;
using Catalog.Model;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using LanriDor.SFSDataAdapters;

namespace LanriDor.Web.Internal.StreamerProvider
{
    public class StreamerCommon
    {
        /// <summary>
        /// Filled on the first read of PublishLevelTypesByValue and not rebuilt afterwards.
        /// </summary>
        private static Dictionary<string, string> _PublishLevelTypesByValue = null;

        /// <summary>
        /// Maps localized layer-type labels to item types. Several labels map to the same type:
        /// both raster labels give Raster, and both feature labels give Feature. Add requires every
        /// translated label to be distinct.
        /// </summary>
        private static Dictionary<string, SpatialItemType> _LayerTypes
        {
            get
            {
                Dictionary<string, SpatialItemType> ret = new Dictionary<string, SpatialItemType>();
                ret.Add(Localization.L._("LayersType_Unsupported"), SpatialItemType.Unsupported);
                ret.Add(Localization.L._("LayersType_TerraBuilderProject"), SpatialItemType.TerraBuilderProject);
                ret.Add(Localization.L._("LayersType_ElevationLayer"), SpatialItemType.Elevation);
                ret.Add(Localization.L._("LayersType_ImageryLayer"), SpatialItemType.Imagery);
                ret.Add(Localization.L._("LayersType_UnknownRaster"), SpatialItemType.Raster);
                ret.Add(Localization.L._("LayersType_FeatureComplex"), SpatialItemType.Feature);
                ret.Add(Localization.L._("LayersType_FeaturePoint"), SpatialItemType.FeaturePoint);
                ret.Add(Localization.L._("LayersType_FeatureLine"), SpatialItemType.FeatureLine);
                ret.Add(Localization.L._("LayersType_FeaturePolygon"), SpatialItemType.FeaturePolygon);
                ret.Add(Localization.L._("LayersType_TerraExplorerMobileProject"), SpatialItemType.TerraExplorerProjectMobile);
                ret.Add(Localization.L._("LayersType_TerraExplorerWebProject"), SpatialItemType.TerraExplorerProjectWeb);
                ret.Add(Localization.L._("LayersType_RasterComplex"), SpatialItemType.RasterComplex);
                ret.Add(Localization.L._("LayersType_CityBuilderProject"), SpatialItemType.CityBuilderProject);
                ret.Add(Localization.L._("LayersType_Mesh3DML"), SpatialItemType.Mesh3DML);
                ret.Add(Localization.L._("LayersType_MeshPhotoMesh"), SpatialItemType.MeshPhotoMesh);
                ret.Add(Localization.L._("LayersType_OSM"), SpatialItemType.OSM);
                ret.Add(Localization.L._("LayersType_PointCloudLayer"), SpatialItemType.PointCloud);
                ret.Add(Localization.L._("LayersType_ResourcesFolder"), SpatialItemType.ResourcesFolder);
                ret.Add(Localization.L._("LayersType_KMZ"), SpatialItemType.KMZ);
                ret.Add(Localization.L._("LayersType_KMLKMZ"), SpatialItemType.KML);
                ret.Add(Localization.L._("LayersType_TerraExplorerProject"), SpatialItemType.TerraExplorerProject);
                ret.Add(Localization.L._("LayersType_Project"), SpatialItemType.Project);
                ret.Add(Localization.L._("LayersType_Raster"), SpatialItemType.Raster);
                ret.Add(Localization.L._("LayersType_FeatureLayer"), SpatialItemType.Feature);
                ret.Add(Localization.L._("LayersType_3DMLLayer"), SpatialItemType.Mesh);
                return ret;
            }
        }
        /// <summary>
        /// Returns a fresh dictionary on each read, so callers may change it without affecting
        /// others.
        /// </summary>
        public static Dictionary<string, SpatialItemType> LayerTypes
        {
            get
            {
                return _LayerTypes;
            }
        }


        /// <summary>
        /// Keys are enum names (None, Private, Group, Site, All, SelectedList), and values are
        /// their localized labels.
        /// </summary>
        private static Dictionary<string, string> _PublishLevelTypes
        {
            get
            {
                Dictionary<string, string> ret = new Dictionary<string, string>();
                ret.Add(PublishLevelType.None.ToString(), Localization.L._("PublishLevelType_None"));
                ret.Add(PublishLevelType.Private.ToString(), Localization.L._("PublishLevelType_Private"));
                ret.Add(PublishLevelType.Group.ToString(), Localization.L._("PublishLevelType_Group"));
                ret.Add(PublishLevelType.Site.ToString(), Localization.L._("PublishLevelType_Site"));
                ret.Add(PublishLevelType.All.ToString(), Localization.L._("PublishLevelType_All"));
                ret.Add(PublishLevelType.SelectedList.ToString(), Localization.L._("PublishLevelType_SelectedList"));
                return ret;
            }
        }

        public static Dictionary<string, string> PublishLevelTypes
        {
            get
            {
                return _PublishLevelTypes;
            }
        }

        /// <summary>
        /// Reverse lookup from a lowercased localized label to the enum name; for example, a label
        /// "Private" gives key "private" and value "Private". Because the result is cached, it
        /// keeps the labels of the localization active at its first read.
        /// </summary>
        public static Dictionary<string, string> PublishLevelTypesByValue
        {
            get
            {
                if (_PublishLevelTypesByValue == null)
                {
                    // Distinct drops repeated labels before ToDictionary. Each key's value is the
                    // first enum name whose label matches.
                    _PublishLevelTypesByValue = PublishLevelTypes.Values.Distinct().ToDictionary(x => x.ToLower(), x => PublishLevelTypes.FirstOrDefault(y => y.Value == x).Key);
                }
                return _PublishLevelTypesByValue;
            }
        }

        /// <summary>
        /// Takes an enum name and returns its localized label; an unknown name makes the dictionary
        /// indexer throw KeyNotFoundException.
        /// </summary>
        public static string GetPublishLevelString(string publishLevel)
        {
            return StreamerCommon.PublishLevelTypes[publishLevel];
        }

        /// <summary>
        /// Covers six data source types; GetCatalogDSTypeString falls back for any others.
        /// </summary>
        private static Dictionary<string, string> CatalogDataSourceTypes
        {
            get
            {
                Dictionary<string, string> ret = new Dictionary<string, string>();
                ret.Add(CatalogDataSourceType.SG_Scanner.ToString(), Localization.L._("CatalogDataSourceType_SG_Scanner"));
                ret.Add(CatalogDataSourceType.SG_Upload.ToString(), Localization.L._("CatalogDataSourceType_SGUpload"));
                ret.Add(CatalogDataSourceType.OracleSpatialDatabase.ToString(), Localization.L._("CatalogDataSourceType_OracleSpatialDatabase"));
                ret.Add(CatalogDataSourceType.OSM.ToString(), Localization.L._("CatalogDataSourceType_OSM"));
                ret.Add(CatalogDataSourceType.PostgreSqlSpatialDatabase.ToString(), Localization.L._("CatalogDataSourceType_PostgreSqlSpatialDatabase"));
                ret.Add(CatalogDataSourceType.SqlServer.ToString(), Localization.L._("CatalogDataSourceType_SqlServer"));
                return ret;
            }
        }

        /// <summary>
        /// Returns the localized label when the type has one, otherwise the enum name itself.
        /// </summary>
        public static string GetCatalogDSTypeString(CatalogDataSourceType type)
        {
            if (CatalogDataSourceTypes.ContainsKey(type.ToString()))
            {
                return CatalogDataSourceTypes[type.ToString()];
            }
            return type.ToString();
        }

        

        /// <summary>
        /// Localized labels for the three message levels, rebuilt on each read.
        /// </summary>
        public static Dictionary<MessageLevel, string> MessageLevelTypes
        {
            get
            {
                Dictionary<MessageLevel, string> ret = new Dictionary<MessageLevel, string>();
                ret.Add(MessageLevel.Error, Localization.L._("MessageLevel_Error"));
                ret.Add(MessageLevel.Warning, Localization.L._("MessageLevel_Warning"));
                ret.Add(MessageLevel.Info, Localization.L._("MessageLevel_Info"));
                return ret;
            }
        }
    }
}
