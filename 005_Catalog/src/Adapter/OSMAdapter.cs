/*
 * Catalogs OSM XML files under a data source's directory as imagery items. Scan gets its file list
 * from ScanLayers, which either joins the caller's relative paths to the connection path or
 * searches the folder for *.xml files. ScanLayers strips the base path off again and passes each
 * relative path to ScanLayerInfo. ScanLayerInfo reads file times and size, opens an
 * SFSDataAdapterOSM on the file and copies its metadata onto a SpatialItem with a fixed
 * whole-world WGS84 extent. In GUI mode the results are also registered as temporary layers for
 * the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Catalog.Model;
using Catalog.Importer;
using IxvaTo.Common;

namespace Catalog.Adapter
{
    public class OSMAdapter : ICatalogAdapter
    {
        /// <summary>
        /// Nothing here catches exceptions, so a file that cannot be read or opened ends the whole
        /// scan with the exception reaching the caller, and no partial list is returned.
        /// </summary>
        public List<SpatialItem> Scan(CatalogImportParameters importParameters, OutputMessageManager outputMessageManager)
        {
            List<SpatialItem> spatialItems = ScanLayers(importParameters);

            if (importParameters.GuiMode)
            {
                Catalog.Model.CatalogAPI.Instance.AddTempLayers(spatialItems, importParameters.Session);
            }

            return spatialItems;
        }
        protected List<SpatialItem> ScanLayers(CatalogImportParameters importParameters)
        {
            List<SpatialItem> spatialItems = new List<SpatialItem>();
            string[] fileNames = new string[0];

            string basePath = importParameters.DataSource.ConnPath;

            // Explicit relative paths take precedence: when any are given, no directory search
            // runs and ScanSubFolders is ignored. Path.Combine returns an entry unchanged if it is
            // already rooted.
            if (importParameters.RelativePathes.Count() > 0)
            {
                fileNames = importParameters.RelativePathes
                .Select(x => System.IO.Path.Combine(basePath, x)).ToArray();
            }
            else
            {
                // Without explicit paths, every *.xml file is picked up, searching subfolders only
                // when ScanSubFolders is set.
                fileNames = Directory.GetFiles(basePath, "*.xml", importParameters.ScanSubFolders ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly);
            }

            foreach (string fileName in fileNames)
            {
                // Each full name is turned back into a path relative to the connection path, so
                // ScanLayerInfo can rebuild the full path from the same root.
                string relative = GetRelativePath(fileName, basePath);

                SpatialItem bingItem = ScanLayerInfo(relative, importParameters);

                if (bingItem != null)
                    spatialItems.Add(bingItem);

                if (bingItem != null)
                {
                    // An empty or whitespace relative path is only logged; the item has already
                    // been added and stays in the result.
                    if (bingItem.RelativePath == null || bingItem.RelativePath.Trim() == "")
                    {
                        LanriDor.Logger.Admin(string.Format("Error scanning osm file: {0}, layer name: {1}, relative path: {2}  ", fileName, bingItem.Name, bingItem.RelativePath));
                    }
                }
            }

            return spatialItems;
        }
        /// <summary>
        /// Removes every occurrence of basePath, not only a leading one, then trims slashes at both
        /// ends. Example: path C:\data\osm\a.xml with basePath C:\data gives osm\a.xml. A null
        /// basePath becomes empty, so the path comes back with only its edge slashes trimmed.
        /// </summary>
        private string GetRelativePath(string path, string basePath)
        {
            if (basePath == null)
            {
                basePath = "";
            }
            return path.Replace(basePath, "").Trim(new char[] { '\\', '/' });
        }
        private SpatialItem ScanLayerInfo(string relative, CatalogImportParameters importParameters)
        {
            SpatialItem spatialItem = new SpatialItem();
            spatialItem.dataSource = importParameters.DataSource;
            var fullPath = System.IO.Path.Combine(importParameters.DataSource.ConnPath, relative);
            spatialItem.SourceCreatedAt = File.GetCreationTimeUtc(fullPath);
            spatialItem.SourceModifiedAt = File.GetLastWriteTimeUtc(fullPath);
            var fsFileInfo = new FileInfo(fullPath);
            spatialItem.Name = fsFileInfo.Name;
            spatialItem.Description = relative;
            spatialItem.RelativePath = relative;
            spatialItem.FileSize = fsFileInfo.Length;
            // Every OSM file is catalogued as imagery, whatever it contains.
            spatialItem.Type = SpatialItemType.Imagery;

            LanriDor.SFSDataAdapters.SFSDataAdapterOSM sfsDataAdapter =
                new LanriDor.SFSDataAdapters.SFSDataAdapterOSM(fullPath);

            // The adapter's full WKT is kept in ProjectionWKTFull, while the declared source
            // projection below is always WGS84.
            var sourceProjectionFull = Model.SpatialReference.BuildSpatialReference(sfsDataAdapter.GetWKTFull(), false, true);
            // The extent is not read from the file. It is fixed to the whole world, west -180,
            // north 90, east 180, south -90, for both the source and the lat/lon information.
            var bbox = new Region(-180, 90, 180, -90);
            spatialItem.SourceGeoInformation = new GeographicalInformation();
            spatialItem.SourceGeoInformation.BoundingBox = bbox;
            spatialItem.SourceGeoInformation.ProjectionSource = new Model.SpatialReference(SpatialReference.WGS84.WellKnownText, false);
            spatialItem.SourceGeoInformation.ProjectionWKTFull = sourceProjectionFull;
            spatialItem.SetSupportedSRS();

            spatialItem.LatLonGeoInformation = new GeographicalInformation();
            spatialItem.LatLonGeoInformation.BoundingBox = new Region(-180, 90, 180, -90);
            spatialItem.LatLonGeoInformation.ProjectionSource = new Model.SpatialReference(SpatialReference.WGS84.WellKnownText, false);

            spatialItem.DataAdapterAttributes = sfsDataAdapter.GetAttributes();
            spatialItem.DataAdapterLayerType = sfsDataAdapter.GetLayerType();
            spatialItem.DataAdapterSRSList = sfsDataAdapter.GetSupportedSRSList(null);
            spatialItem.DataAdapterProperties = sfsDataAdapter.GetLayerProperties();
            spatialItem.DataAdapterType = sfsDataAdapter.GetType().Name;
            spatialItem.DataAdapterDescription = sfsDataAdapter.GetSourceDescription();
            spatialItem.DataAdapterCacheVersion = sfsDataAdapter.GetCacheVersion();

            // The OSM adapter is never asked about Z values, so the flag is always false.
            spatialItem.DataAdapterHasZValue = false;

            return spatialItem;
        }
        /// <summary>
        /// Returns false without touching the file system when there is no data source or its
        /// connection path is null or empty. Otherwise the result is whether that directory exists.
        /// </summary>
        public bool CheckConnection(CatalogImportParameters importParameters)
        {
            if (importParameters.DataSource == null || string.IsNullOrEmpty(importParameters.DataSource.ConnPath))
            {
                return false;
            }
            return Directory.Exists(importParameters.DataSource.ConnPath);
        }
        /// <summary>
        /// Builds the adapter from the data source's connection path, not from the item's relative
        /// path. It refreshes only the adapter metadata fields that ScanLayerInfo sets and leaves
        /// name, extent and projections alone. Any exception is logged and returned as false; a
        /// null item returns false without logging.
        /// </summary>
        public bool UpdateFromDataAdapter(SpatialItem spatialItem)
        {
            if (spatialItem == null)
            {
                return false;
            }
            LanriDor.SFSDataAdapters.SFSDataAdapterOSM sfsDataAdapter = null;
            try
            {
                sfsDataAdapter = new LanriDor.SFSDataAdapters.SFSDataAdapterOSM(spatialItem.dataSource.ConnPath);

                if (sfsDataAdapter != null)
                {
                    spatialItem.DataAdapterAttributes = sfsDataAdapter.GetAttributes();
                    spatialItem.DataAdapterLayerType = sfsDataAdapter.GetLayerType();
                    spatialItem.DataAdapterSRSList = sfsDataAdapter.GetSupportedSRSList(null);
                    spatialItem.DataAdapterProperties = sfsDataAdapter.GetLayerProperties();
                    spatialItem.DataAdapterType = sfsDataAdapter.GetType().Name;
                    spatialItem.DataAdapterDescription = sfsDataAdapter.GetSourceDescription();
                    spatialItem.DataAdapterCacheVersion = sfsDataAdapter.GetCacheVersion();

                    spatialItem.DataAdapterHasZValue = false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LanriDor.Logger.Error("Failed to update layer " + spatialItem.CatalogIDDescription + " from source", ex); return false;
            }
        }
    }
}
