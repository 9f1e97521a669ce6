using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LanriDor.SFSDataAdapters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Catalog.Model
{
    /// <summary>
    /// A catalog layer: one spatial source (file, table, project, folder) with its owner, data
    /// source, category, publish levels, geographic information and the data adapter's details.
    /// </summary>
    [Serializable]
    public class SpatialItem : Entity
    {
        public virtual string Name { get; set; }

        public virtual string Description { get; set; }

        public virtual SpatialItemType Type { get; set; }

        /// <summary>
        /// The layer name inside its source (table or file layer).
        /// </summary>
        public virtual string LayerName { get; set; }

        /// <summary>
        /// The source path relative to the data source's connection path.
        /// </summary>
        public virtual string RelativePath { get; set; }

        /// <summary>
        /// The table the layer reads, for spatial database sources.
        /// </summary>
        public virtual string SourceTableName { get; set; }

        public virtual string LayerTags { get; set; }

        /// <summary>
        /// Identifies the layer's current contents; a new one is given on every change.
        /// </summary>
        public virtual Guid GuidId { get; set; }

        public virtual bool IsDeleted { get; set; }

        public virtual DateTime? DeletedAt { get; set; }

        public virtual DateTime? LayerCreatedAt { get; set; }

        public virtual DateTime? LayerModifiedAt { get; set; }

        public virtual DateTime? SourceCreatedAt { get; set; }

        public virtual DateTime? SourceModifiedAt { get; set; }

        public virtual long FileSize { get; set; }

        /// <summary>
        /// The file size with its unit, as the lists show it.
        /// </summary>
        public virtual string FileSizeSuffix => IxvaTo.Common.Methods.CalcFileSizeSuffix(FileSize);

        public virtual long FeatureCount { get; set; }

        public virtual CatalogUser ItemUser { get; set; }

        public virtual CatalogDataSource dataSource { get; set; }

        public virtual Category CategoryItem { get; set; }

        public virtual LayerAlias Alias1 { get; set; }

        public virtual LayerAlias Alias2 { get; set; }

        /// <summary>
        /// The resources folder layer that holds this layer's resources.
        /// </summary>
        public virtual SpatialItem ResourcesFolderId { get; set; }

        public virtual PublishLevel PublishLevelRead { get; set; } = new PublishLevel();

        public virtual PublishLevel PublishLevelWrite { get; set; } = new PublishLevel();

        public virtual bool IsPublicProject { get; set; }

        public virtual GeographicalInformation SourceGeoInformation { get; set; } = new GeographicalInformation();

        public virtual GeographicalInformation LatLonGeoInformation { get; set; } = new GeographicalInformation();

        public virtual FormalMetadata Metadata { get; set; }

        /// <summary>
        /// True when the layer has no metadata record, or only an empty one.
        /// </summary>
        public virtual bool MetadataIsEmptyOrNull => Metadata == null || string.IsNullOrEmpty(Metadata.Xml);

        /// <summary>
        /// Hash of the basic data (type, name, attributes, SRS), compared on rescans of feature
        /// layers to see if the source changed.
        /// </summary>
        public virtual string BaseHash { get; set; }

        public virtual long SuggestedBlockSize { get; set; }

        public virtual bool IsAutoBlockWidth { get; set; }

        public virtual long MaximumRequestSize { get; set; }

        /// <summary>
        /// The maximum request size a new layer starts with.
        /// </summary>
        public virtual long MaxRequestDefault => 0;

        /// <summary>
        /// The maximum request sizes a layer of the given block width may take, label to value in
        /// metres: unlimited (0), then each block width of the table not smaller than the block.
        /// </summary>
        public virtual Dictionary<string, string> GetMaxRequestByBlockWidth(string blockWidth, string unlimitedText)
        {
            var result = new Dictionary<string, string> { { unlimitedText, "0" } };
            long width = long.Parse(blockWidth, System.Globalization.CultureInfo.InvariantCulture);
            foreach (var kvp in CatalogAPI.BLOCK_WIDTH_VALUES.Where(kvp => kvp.Value >= width))
                result[kvp.Key] = kvp.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return result;
        }

        /// <summary>
        /// The contained layer ids of a fly project, as JSON.
        /// </summary>
        public virtual string FlyContainedLayersArray { get; set; }

        public virtual string TileData { get; set; }

        /// <summary>
        /// Null until checked; true when a tile-engine layer's image file is missing.
        /// </summary>
        public virtual bool? IsMissingStrmi { get; set; }

        public virtual bool IsO3DMLVirtualLayer { get; set; }

        /// <summary>
        /// The character between a layer's display name and its id ("name_42"): a layer name
        /// ending in it and digits is looked up by those digits.
        /// </summary>
        public const char SpecialDisplayChar = '_';

        /// <summary>
        /// Whether the layer's cache is stored encrypted, and whether the layer is cached at all.
        /// </summary>
        public virtual bool EncryptData { get; set; }

        public virtual bool NoCache { get; set; }

        /// <summary>
        /// The id of the project version (ProjectVersionings) the layer's files were last taken from; 0 for none.
        /// </summary>
        public virtual long ProjectVersionId { get; set; }

        /// <summary>
        /// The feature tables stored with a mesh layer (Mesh_22G, Mesh_23G), by feature layer index.
        /// </summary>
        public virtual Dictionary<int, MeshFeature> MeshFeatures { get; set; } = new Dictionary<int, MeshFeature>();

        /// <summary>
        /// The layer's access entries, filled by the caller that lists them (not stored with the layer).
        /// </summary>
        public virtual List<LayerAccess> LayerAccessesContext { get; set; }

        /// <summary>
        /// The index of the layer's current cache folder; raised to drop the cached data.
        /// </summary>
        public virtual long CacheCurrentIndex { get; set; }

        #region Data adapter details

        public virtual List<LayerAttribute> DataAdapterAttributes { get; set; }

        public virtual LayerType DataAdapterLayerType { get; set; }

        public virtual List<string> DataAdapterSRSList { get; set; }

        public virtual SerializableStringDictionary<object> DataAdapterProperties { get; set; }

        public virtual string DataAdapterType { get; set; }

        public virtual string DataAdapterDescription { get; set; }

        public virtual long DataAdapterCacheVersion { get; set; }

        public virtual bool DataAdapterHasZValue { get; set; }

        /// <summary>
        /// The SRS names the layer can be served in; set by <see cref="SetSupportedSRS"/>.
        /// </summary>
        public virtual List<string> SupportedSRS { get; set; } = new List<string>();

        #endregion

        /// <summary>
        /// The Open3DML header info (SLMC) of the layer.
        /// </summary>
        public virtual JObject SLMCGetInfo { get; set; }

        /// <summary>
        /// The lat/lon box written in the Open3DML header info, or null when it has none.
        /// </summary>
        public virtual Region SLMCLatLonBoundingBox
        {
            get
            {
                var box = SLMCGetInfo?["LatLonBoundingBox"] ?? SLMCGetInfo?["BBox"];
                if (box == null)
                    return null;
                return new Region((double)box["TopLeftX"], (double)box["TopLeftY"], (double)box["BottomRightX"], (double)box["BottomRightY"]);
            }
        }

        public virtual Region LatLonBoundingBox => LatLonGeoInformation?.BoundingBox;

        public virtual long Category_Id => CategoryItem?.Id ?? 0;

        public virtual string CategoryPath => CategoryItem?.Path;

        /// <summary>
        /// The layer's name and id joined by the special display character ("places_1"): the name
        /// the server gives a layer and reads back (SFSSettings.GetLayer).
        /// </summary>
        public virtual string CatalogIDDescription => $"{Name}{SpecialDisplayChar}{Id}";

        /// <summary>
        /// The source's full path, see <see cref="GetFullPath"/>.
        /// </summary>
        public virtual string SourcePath => GetFullPath();

        /// <summary>
        /// True when the layer's type lies within the given type or group of types.
        /// </summary>
        public virtual bool IsTypeOf(SpatialItemType type)
        {
            return Type != SpatialItemType.Unsupported && (Type & type) == Type;
        }

        /// <summary>
        /// Moves the layer to a new cache folder, so the cached data is built again.
        /// </summary>
        public virtual void IncrementCachePath()
        {
            CacheCurrentIndex++;
        }

        /// <summary>
        /// The source's full path: the data source's connection path joined with the relative
        /// path; null for sources that are not files.
        /// </summary>
        public virtual string GetFullPath()
        {
            if (dataSource == null || string.IsNullOrEmpty(dataSource.ConnPath) || RelativePath == null)
                return null;
            return Path.Combine(dataSource.ConnPath, RelativePath.TrimStart('\\', '/'));
        }

        /// <summary>
        /// Sets the supported SRS list: the source projection's description first, then the data
        /// adapter's list.
        /// </summary>
        public virtual void SetSupportedSRS()
        {
            var list = new List<string>();
            var source = SourceGeoInformation?.ProjectionSource?.Description;
            if (!string.IsNullOrEmpty(source))
                list.Add(source);
            if (DataAdapterSRSList != null)
                list.AddRange(DataAdapterSRSList.Where(x => !string.IsNullOrEmpty(x)));
            SupportedSRS = list.Distinct().ToList();
        }

        /// <summary>
        /// Computes the hash of the basic data: type, layer name, attributes, layer type and SRS.
        /// </summary>
        public virtual string CalcBaseHash()
        {
            var text = JsonConvert.SerializeObject(new
            {
                Type,
                LayerName,
                SourceTableName,
                Attributes = DataAdapterAttributes?.Select(x => x.Name + ":" + x.Type),
                DataAdapterLayerType,
                SRS = SourceGeoInformation?.ProjectionSource?.WellKnownText
            });
            using var sha = SHA256.Create();
            return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// Takes the scanned data of a rescanned source into this layer, keeping its identity,
        /// owner, category, publish levels and aliases.
        /// </summary>
        /// <param name="newItem">The layer as the new scan found it</param>
        /// <param name="getMptInfo">Reads the tile data of a tile-engine layer from its full path</param>
        public virtual void UpdateData(SpatialItem newItem, Func<string, string> getMptInfo)
        {
            LayerName = newItem.LayerName;
            SourceTableName = newItem.SourceTableName;
            SourceCreatedAt = newItem.SourceCreatedAt;
            SourceModifiedAt = newItem.SourceModifiedAt;
            FileSize = newItem.FileSize;
            FeatureCount = newItem.FeatureCount;
            SourceGeoInformation = newItem.SourceGeoInformation;
            LatLonGeoInformation = newItem.LatLonGeoInformation;
            DataAdapterAttributes = newItem.DataAdapterAttributes;
            DataAdapterLayerType = newItem.DataAdapterLayerType;
            DataAdapterSRSList = newItem.DataAdapterSRSList;
            DataAdapterProperties = newItem.DataAdapterProperties;
            DataAdapterType = newItem.DataAdapterType;
            DataAdapterDescription = newItem.DataAdapterDescription;
            DataAdapterCacheVersion = newItem.DataAdapterCacheVersion;
            DataAdapterHasZValue = newItem.DataAdapterHasZValue;
            SLMCGetInfo = newItem.SLMCGetInfo;
            IsO3DMLVirtualLayer = newItem.IsO3DMLVirtualLayer;
            IsMissingStrmi = newItem.IsMissingStrmi;
            BaseHash = newItem.BaseHash ?? newItem.CalcBaseHash();
            SetSupportedSRS();
            if (Type == SpatialItemType.TerraBuilderProject && getMptInfo != null && GetFullPath() != null)
                TileData = getMptInfo(GetFullPath());
        }
    }
}
