/*
 * Catalogs the spatial tables of an Oracle database as feature items through SFSDataAdapterOracle.
 * Scan opens one connection, lists the layers and points the adapter at each layer in turn. For
 * each layer it builds a SpatialItem with the geometry type, an EPSG-derived source projection,
 * the bounding box reprojected to WGS84, the feature count and the adapter metadata. A failure on
 * one layer is logged and reported and the loop moves on; a failure outside the loop ends the
 * scan, and the connection is closed either way. UpdateFromDataAdapter later recovers the table
 * name from an item's RelativePath to refresh its metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Catalog.Model;
using Catalog.Importer;
using IxvaTo.Common;
using System.Text.RegularExpressions;
using IxvaTo.Common.Localization;

namespace Catalog.Adapter
{
    public class OracleSpatialAdapter : ICatalogAdapter
    {
        /// <summary>
        /// Returns the items built before any failure; layers that failed, were unsupported or
        /// repeated an ID already added are absent.
        /// </summary>
        public List<SpatialItem> Scan(CatalogImportParameters importParameters, OutputMessageManager outputMessageManager)
        {
            List<SpatialItem> spatialItems = new List<SpatialItem>();

            CatalogDataSource dataSource = importParameters.DataSource;

            LanriDor.SFSDataAdapters.SFSDataAdapterOracle sfsDataAdapter = null;
            try
            {
                sfsDataAdapter = new LanriDor.SFSDataAdapters.SFSDataAdapterOracle(
                    dataSource.ConnServer,
                    dataSource.ConnPort,
                    dataSource.ConnServiceName,
                    dataSource.ConnUsername,
                    dataSource.ConnPassword);

                sfsDataAdapter.ReuseConnection = true;
                // The connection is opened once, before the layer list is requested, and closed
                // only in the finally block after the loop.
                sfsDataAdapter.OpenConnection();

                // The cast expects a List<LayerInfo>; any other runtime type throws
                // InvalidCastException into the outer catch, so no layers are scanned.
                List<LanriDor.SFSDataAdapters.LayerInfo> layers = (List<LanriDor.SFSDataAdapters.LayerInfo>)sfsDataAdapter.GetLayersList();
                // An ID is recorded only after its layer is fully built. A repeated ID is
                // therefore skipped only when an earlier copy succeeded; after a failed or
                // unsupported attempt the same ID is tried again.
                HashSet<string> addedLayers = new HashSet<string>();
                foreach (LanriDor.SFSDataAdapters.LayerInfo layerInfo in layers)
                {
                    try
                    {
                        if (addedLayers.Contains(layerInfo.ID))
                        {
                            continue;
                        }
                        // The adapter is pointed at this layer before any of the Get calls below
                        // read from it.
                        sfsDataAdapter.OpenConnection(layerInfo);

                        SpatialItem spatialItem = new SpatialItem();
                        spatialItem.Name = layerInfo.ID;
                        spatialItem.SourceTableName = layerInfo.ID;
                        spatialItem.Description = layerInfo.ID;
                        string geomColumn = sfsDataAdapter.GetGeomColumn();
                        // RelativePath holds the ID plus the geometry column in brackets, e.g. ID
                        // SCHEMA.ROADS with column GEOM gives SCHEMA.ROADS[GEOM].
                        // UpdateFromDataAdapter parses this form back.
                        spatialItem.RelativePath = layerInfo.ID + (!string.IsNullOrEmpty(geomColumn) ? $"[{geomColumn}]" : "");
                        spatialItem.Type = Catalog.Adapter.Common.SGLayerToCatalog.GetGeometryType(sfsDataAdapter.GetLayerType());
                        // Unsupported layer types are dropped without any message, and the ID is
                        // not recorded as added.
                        if (spatialItem.Type == SpatialItemType.Unsupported)
                        {
                            continue;
                        }
                        spatialItem.SourceGeoInformation = new GeographicalInformation();
                        List<string> srsInfo = sfsDataAdapter.GetSupportedSRSList(null);
                        int epsgCode = 0;
                        // Only the first SRS string is examined, for an epsg:<digits> token
                        // anywhere in it, ignoring case; e.g. "EPSG:32633" gives 32633. Anything
                        // else leaves the code at 0. Digits too large for int make int.Parse
                        // throw, which the per-layer catch handles.
                        if (srsInfo != null && srsInfo.Count > 0 && srsInfo[0] != null)
                        {
                            var match = Regex.Match(srsInfo[0], @"\s*epsg:(\d+)\s*", RegexOptions.IgnoreCase);
                            if (match.Success)
                            {
                                epsgCode = int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                            }
                        }
                        var layerBBox = sfsDataAdapter.GetBoundingBox();
                        // A code of 0 or 8307 is replaced by 4326 only when the box is lat/lon and
                        // has a non-zero width or height. A zero-size box keeps the original code.
                        if (epsgCode == 0 || epsgCode == 8307)
                        {
                            if (layerBBox.IsLatLon)
                            {
                                if (layerBBox.Height != 0 || layerBBox.Width != 0)
                                {
                                    epsgCode = 4326;
                                }
                            }
                        }
                        // When no WKT is found for the code, the text "-1" is what
                        // BuildSpatialReference receives.
                        string sourceProjection = CatalogAPI.GetWktFromEPSG(epsgCode);
                        if (string.IsNullOrEmpty(sourceProjection))
                        {
                            sourceProjection = "-1";
                        }

                        // An all-zero box is reported as a BBox error, but the layer is still
                        // catalogued with that extent.
                        if (layerBBox.x1 == 0 && layerBBox.y1 == 0 && layerBBox.x2 == 0 && layerBBox.y2 == 0)
                        {
                            if (outputMessageManager != null)
                            {
                                outputMessageManager.Add(importParameters.DataSource.ConnectionStringForDisplay + " " + layerInfo.ID,
                                    OutputMessageTypeEnum.Error,
                                    importParameters.DataSource.ConnectionStringForDisplay,
                                    layerInfo.ID,
                                    layerInfo.ID,
                                    null,
                                    MessageTypeEnum.BBox);
                            }
                        }

                        // The adapter's full WKT is stored separately from the EPSG-based
                        // ProjectionSource.
                        var sourceProjectionFull = Model.SpatialReference.BuildSpatialReference(sfsDataAdapter.GetWKTFull(), false, true);
                        var bbox = new Region(layerBBox.x1, layerBBox.y1, layerBBox.x2, layerBBox.y2);
                        spatialItem.SourceGeoInformation.BoundingBox = bbox;
                        spatialItem.SourceGeoInformation.ProjectionSource = Model.SpatialReference.BuildSpatialReference(sourceProjection);
                        spatialItem.SourceGeoInformation.ProjectionWKTFull = sourceProjectionFull;
                        spatialItem.SetSupportedSRS();

                        var targetSpatialReference = SpatialReference.WGS84;
                        // exx and eyy must be assigned before being passed by ref; their values
                        // after ReprojectTo are not used here.
                        long exx, eyy;
                        exx = 0; eyy = 0;
                        spatialItem.LatLonGeoInformation = new GeographicalInformation();
                        // The WGS84 box is reprojected from ProjectionSource, so it depends on the
                        // EPSG code resolved above; with the "-1" fallback it depends on how that
                        // reference reprojects.
                        spatialItem.LatLonGeoInformation.BoundingBox = spatialItem.SourceGeoInformation.ProjectionSource.ReprojectTo(targetSpatialReference, spatialItem.SourceGeoInformation.BoundingBox, ref exx, ref eyy);
                        spatialItem.LatLonGeoInformation.ProjectionSource = targetSpatialReference;

                        spatialItem.FeatureCount = sfsDataAdapter.GetFeatureCount();

                        spatialItem.DataAdapterAttributes = sfsDataAdapter.GetAttributes();
                        spatialItem.DataAdapterLayerType = sfsDataAdapter.GetLayerType();
                        // Reuses the SRS list fetched earlier instead of querying the adapter
                        // again.
                        spatialItem.DataAdapterSRSList = srsInfo;
                        spatialItem.DataAdapterProperties = sfsDataAdapter.GetLayerProperties();
                        spatialItem.DataAdapterType = sfsDataAdapter.GetType().Name;
                        spatialItem.DataAdapterDescription = sfsDataAdapter.GetSourceDescription();
                        spatialItem.DataAdapterCacheVersion = sfsDataAdapter.GetCacheVersion();

                        // The Z flag comes from the adapter; anything other than an explicit true
                        // counts as false.
                        spatialItem.DataAdapterHasZValue = sfsDataAdapter?.HasZValue() == true;

                        spatialItem.dataSource = dataSource;

                        addedLayers.Add(layerInfo.ID);
                        spatialItems.Add(spatialItem);
                    }
                    catch (Exception ex)
                    {
                        // Per-layer errors are logged with the localized Scanner_FailedToScan
                        // text. When a message manager is present they are also reported with the
                        // exception message. The connection is not reset, and the loop continues
                        // with the next layer.
                        LanriDor.Logger.Error(string.Format(Localization.L._("Scanner_FailedToScan"), dataSource.ConnectionStringForDisplay, layerInfo.ID), ex, importParameters?.DataSource?.Site?.Name);
                        if (outputMessageManager != null)
                        {
                            outputMessageManager.Add(importParameters.DataSource.ConnectionStringForDisplay + " " + layerInfo.ID,
                                OutputMessageTypeEnum.Error,
                                importParameters.DataSource.ConnectionStringForDisplay,
                                layerInfo.ID,
                                layerInfo.ID,
                                ex.Message,
                                MessageTypeEnum.Any);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors while constructing the adapter, opening the connection or listing layers
                // land here. They are logged with the server and database names but not sent to
                // the output message manager.
                LanriDor.Logger.Error(string.Format("Failed to scan from oracle server: {0}[{1}]", dataSource.ConnServer, dataSource.ConnDatabase), ex, importParameters?.DataSource?.Site?.Name);
            }
            finally
            {
                // Closes the connection whether the scan finished or stopped partway.
                if (sfsDataAdapter != null)
                {
                    sfsDataAdapter.CloseConnection();
                }
            }

            // Temporary layers are registered even after an outer failure, using whatever was
            // collected.
            if (importParameters.GuiMode)
            {
                Catalog.Model.CatalogAPI.Instance.AddTempLayers(spatialItems, importParameters.Session);
            }

            return spatialItems;
        }
        /// <summary>
        /// Builds a fresh adapter from the data source and returns that adapter's own connection
        /// check. It expects a non-null DataSource.
        /// </summary>
        public bool CheckConnection(CatalogImportParameters importParameters)
        {
            var catalogDataSource = importParameters.DataSource;
            var sfsDataAdapterOracle = new LanriDor.SFSDataAdapters.SFSDataAdapterOracle(
                    catalogDataSource.ConnServer,
                    catalogDataSource.ConnPort,
                    catalogDataSource.ConnServiceName,
                    catalogDataSource.ConnUsername,
                    catalogDataSource.ConnPassword);
            return sfsDataAdapterOracle.CheckConnection();
        }
        public bool UpdateFromDataAdapter(SpatialItem spatialItem)
        {
            if (spatialItem == null)
            {
                return false;
            }
            LanriDor.SFSDataAdapters.SFSDataAdapter sfsDataAdapter = null;
            LanriDor.SFSDataAdapters.LayerInfo layerInfo = null;
            CatalogDataSource dataSource = null;
            try
            {
                // Splits a stored RelativePath into the full table ID and its last dotted segment,
                // dropping an optional bracketed column suffix. Example: SCHEMA.ROADS[GEOM] gives
                // group 1 SCHEMA.ROADS and group 3 ROADS, and ROADS alone gives ROADS for both.
                string regex_layerNameWithCroodColumnExtractRegex = "^((.+\\.)?([^\\.\\s]+?))(\\s*\\[[^\\]]+\\])?$";
                Match match = Regex.Match(spatialItem.RelativePath, regex_layerNameWithCroodColumnExtractRegex);
                // A path that does not fit, such as an empty string, returns true with nothing
                // updated. A null RelativePath makes Regex.Match throw, which is logged and
                // returns false.
                if (!match.Success)
                {
                    return true;
                }
                dataSource = spatialItem.dataSource;
                sfsDataAdapter = new LanriDor.SFSDataAdapters.SFSDataAdapterOracle(
                    dataSource.ConnServer,
                    dataSource.ConnPort,
                    dataSource.ConnServiceName,
                    dataSource.ConnUsername,
                    dataSource.ConnPassword);
                // Only ID and Name are set; the bracketed geometry column is not passed to the
                // adapter.
                layerInfo = new LanriDor.SFSDataAdapters.LayerInfo
                {
                    ID = match.Groups[1].Value,
                    Name = match.Groups[3].Value
                };

                if (sfsDataAdapter != null && layerInfo != null)
                {
                    sfsDataAdapter.OpenConnection(layerInfo);
                    spatialItem.DataAdapterAttributes = sfsDataAdapter.GetAttributes();
                    spatialItem.DataAdapterLayerType = sfsDataAdapter.GetLayerType();
                    spatialItem.DataAdapterSRSList = sfsDataAdapter.GetSupportedSRSList(null);
                    spatialItem.DataAdapterProperties = sfsDataAdapter.GetLayerProperties();
                    spatialItem.DataAdapterType = sfsDataAdapter.GetType().Name;
                    spatialItem.DataAdapterDescription = sfsDataAdapter.GetSourceDescription();
                    spatialItem.DataAdapterCacheVersion = sfsDataAdapter.GetCacheVersion();
                    // HasZValue exists only on the Oracle type, so the general adapter reference
                    // is cast back to it.
                    var sfsDataAdapterOracle = sfsDataAdapter as LanriDor.SFSDataAdapters.SFSDataAdapterOracle;
                    spatialItem.DataAdapterHasZValue = sfsDataAdapterOracle?.HasZValue() == true;
                }
                return true;
            }
            catch (Exception ex)
            {
                LanriDor.Logger.Error("Failed to update layer " + spatialItem.CatalogIDDescription + " from source", ex, dataSource?.Site?.Name);
                return false;
            }
            finally
            {
                // Closes the layer connection after success or failure. On the early return the
                // adapter was never created, so there is nothing to close.
                if (sfsDataAdapter != null)
                {
                    sfsDataAdapter.CloseConnection();
                }
            }
        }
    }
}
