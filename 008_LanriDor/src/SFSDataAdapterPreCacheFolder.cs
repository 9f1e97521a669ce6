/*
 * Serves cached layers stored under FolderPath, either as SQLite files with the static cache
 * extension or as folders holding exactly one ".layer" file. Each store holds a serialized
 * (DataSource, Layer) tuple in XML. OpenConnection loads the chosen layer into _currentLayer, and
 * the getters then read from it, so OpenConnection has to come first. IsExistsData checks for a
 * block through a cache repository chosen by the layer's cache version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

using LanriDor.CacheRepository;
using LanriDor.Properties;
using LanriDor.SFSDataAdapters;
using LanriDor.SFSDataAdapters.Filter;
using LanriDor.Settings;

namespace LanriDor
{
    [DataAdapter(Dynamic = false)]
    [LocalizedName(typeof(Strings), "PrecacheFolder_Name")]
    public class SFSDataAdapterPreCacheFolder : SFSDataAdapterWFSFolderBase
    {
        /// <summary>
        /// Set only by OpenConnection. The getters and GetLayerProperties read it directly.
        /// </summary>
        private Layer _currentLayer;

        public SFSDataAdapterPreCacheFolder([LocalizedName(typeof(Strings), "PrecacheFolder_Path")]string path)
            : base(path)
        {
        }

        public override LayerBlock GetBoundingBox()
        {
            return _currentLayer.BoundingBox;
        }

        public override LayerType GetLayerType()
        {
            return _currentLayer.Type;
        }

        public override List<LayerAttribute> GetAttributes()
        {
            return _currentLayer.Attributes;
        }

        /// <summary>
        /// XML text of the layer file most recently read by OpenLayerSQLite or OpenLayerFile.
        /// OpenConnection reads SuggestedBlockSize from it right after loading.
        /// </summary>
        private string rawLayer;
        public override void OpenConnection(LayerInfo layerInfo)
        {
            base.OpenConnection(layerInfo);

            // The layer ID is a path relative to FolderPath. If it names a folder, the file store
            // is used; otherwise it is opened as a SQLite file.
            var subDirPath = Path.Combine(FolderPath, layerInfo.ID);

            if (Directory.Exists(subDirPath))
            {
                _currentLayer = OpenLayerFile(subDirPath);
            }
            else
            {
                _currentLayer = OpenLayerSQLite(subDirPath);    
            }

            _currentLayer.Properties[LayerProperties.WFS_MaximumRequestSize] = (long)0;
            // Takes the first SuggestedBlockSize element and parses it in invariant culture. If
            // the element is missing, First throws.
            _currentLayer.Properties[LayerProperties.WFS_SuggestedBlockSize] = long.Parse(
                XDocument.Parse(rawLayer).Descendants("SuggestedBlockSize").First().Value, CultureInfo.InvariantCulture);
        }

        public override CacheData GetData(LayerBlock block,
            List<LayerAttribute> attributes,
            int? maxFeatureCount,
            FilterFactory filter)
        {
            throw new NotImplementedException();
        }

        public override bool IsExistsData(LayerBlock block)
        {
            // The repository is closed in the finally block even when Exists throws.
            ICacheRepository repository = CacheRepositoryFactory.GetCacheRepository(_currentLayer.CacheVersion, Path.Combine(FolderPath, _layerInfo.ID));
            bool result = false;

            try
            {
                repository.OpenConnection();
                result = repository.Exists(block);
            }
            finally
            {
                if (repository != null)
                {
                    repository.CloseConnection();
                }
            }

            return result;
        }

        public override void CloseConnection()
        {
            
        }

        public override List<LayerInfo> GetLayersList()
        {
            var layerInfos = new List<LayerInfo>();

            // The ID is the file path with FolderPath and any leading backslash removed. For
            // example, "C:\pre\roads.cache" under "C:\pre" gives "roads.cache", which
            // OpenConnection joins back onto FolderPath.
            foreach (var fileName in Directory.GetFiles(FolderPath, "*" + Names.StaticCacheExtention, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    var layer = OpenLayerSQLite(fileName);

                    layerInfos.Add(new LayerInfo()
                                       {
                                           ID = fileName.Replace(FolderPath, String.Empty).TrimStart('\\'),
                                           Name = layer.Name
                                       });
                }
                catch (Exception e) // Catch all
                {
                }
            }

            foreach (var dirName in Directory.GetDirectories(FolderPath))
            {
                try
                {
                    var layer = OpenLayerFile(dirName);
                    // A folder without exactly one ".layer" file gives null and is skipped.
                    if (layer == null) continue;

                    layerInfos.Add(new LayerInfo()
                    {
                        ID = dirName.Replace(FolderPath, String.Empty).TrimStart('\\'),
                        Name = layer.Name
                    });
                }
                catch (Exception e) // Catch all
                {
                }
            }

            return layerInfos;
        }

        public override bool CanBeUsed(out string failReason)
        {
            failReason = string.Empty;
            return true;
        }

        private Layer OpenLayerSQLite(string path)
        {
            var cacheRepository = new CacheRepositorySQLite(path, null);

            try
            {
                var serializer = new XmlSerializer(typeof(Tuple<DataSource, Layer>));

                cacheRepository.OpenConnection();
                // The SQLite store keeps the layer definition under the key "Layer.layer".
                rawLayer = cacheRepository.GetData("Layer.layer");

                var textReader = new StringReader(rawLayer);
                var layer = (Tuple<DataSource, Layer>)serializer.Deserialize(textReader);

                var res = layer.Item2;
                // A named data source prefixes the ID, e.g. source "Src" and ID "7" give "Src
                // ID:7".
                if (!String.IsNullOrEmpty(layer.Item1.Name))
                {
                    res.ID = layer.Item1.Name + " ID:" + res.ID;
                }
                return res;
            }
            finally
            {
                cacheRepository.CloseConnection();
            }
        }

        private Layer OpenLayerFile(string path)
        {
            var cacheRepository = new CacheRepositoryFileSystem(path, null, 1);

            try
            {
                var serializer = new XmlSerializer(typeof(Tuple<DataSource, Layer>));

                cacheRepository.OpenConnection();

                var listOfConfigs = Directory.GetFiles(path, "*.layer");
                // Zero matches or several matches both mean this is not a layer folder.
                if (listOfConfigs == null || listOfConfigs.Length != 1)
                {
                    return null;
                }

                rawLayer = cacheRepository.GetData(listOfConfigs[0]);
                var textReader = new StringReader(rawLayer);
                var layer = (Tuple<DataSource, Layer>) serializer.Deserialize(textReader);

                var res = layer.Item2;
                if (!String.IsNullOrEmpty(layer.Item1.Name))
                {
                    res.ID = layer.Item1.Name + " ID:" + res.ID;
                }
                return res;
            }
            finally
            {
                cacheRepository.CloseConnection();
            }
        }

        public override SerializableStringDictionary<object> GetLayerProperties()
        {
            var result = base.GetLayerProperties();
            // Adds the suggested block size that OpenConnection stored on the layer.
            result[LayerProperties.WFS_SuggestedBlockSize] = _currentLayer.Properties[LayerProperties.WFS_SuggestedBlockSize];
            return result;
        }

        public override bool IsCacheEncrypted()
        {
            return _currentLayer.CacheIsEncrypted;
        }
        public override string GetSourceDescription()
        {
            return _currentLayer.ID;
        }
        public override int GetCacheVersion()
        {
            return _currentLayer.CacheVersion;
        }
    }
}
