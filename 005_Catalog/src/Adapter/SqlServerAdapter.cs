/*
 * Catalogs the spatial tables of a SQL Server database through the SFS SQL data adapter. Scan
 * opens a single adapter connection and lists the layers. It then opens each layer on that adapter
 * in turn to build a SpatialItem with its type, source and WGS84 bounding boxes, projection and
 * adapter metadata. A layer that throws is logged and reported, and the scan goes on with the next
 * one. CheckConnection only tests connectivity. UpdateFromDataAdapter parses the RelativePath that
 * Scan wrote back into a layer ID and refreshes the item's adapter fields over a new connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Catalog.Adapter.Common;
using Catalog.Importer;
using Catalog.Model;
using Catalog.Tools;
using LanriDor.SFSDataAdapters;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using Logger = LanriDor.Logger;

namespace Catalog.Adapter
{
    public class SqlServerAdapter : ICatalogAdapter
    {
        /// <summary>
        /// The finally block closes the adapter in every case. Items built before a connection or
        /// listing failure are still returned. In GUI mode the results are also registered as
        /// temporary layers for the session.
        /// </summary>
        public List<SpatialItem> Scan(CatalogImportParameters importParameters, OutputMessageManager outputMessageManager)
        {
            List<SpatialItem> results = new List<SpatialItem>();
            CatalogDataSource cds = importParameters.DataSource;
            SFSDataAdapterSql sfsDataAdapter = null;
            try
            {
                sfsDataAdapter = new SFSDataAdapterSql(cds.ConnServer, cds.ConnUsername, cds.ConnPassword, !String.IsNullOrEmpty(cds.ConnDatabase) ? cds.ConnDatabase : null);
                sfsDataAdapter.ReuseConnection = true;
                sfsDataAdapter.OpenConnection();

                List<LayerInfo> fl = sfsDataAdapter.GetLayersList();
                // Holds the IDs of layers already turned into items, so a repeated ID in the list
                // produces at most one item.
                var addedLayers = new HashSet<string>();
                foreach (LayerInfo layer in fl)
                {
                    try
                    {
                        if (addedLayers.Contains(layer.ID))
                        {
                            continue;
                        }
                        //skip 3DML tables
                        var match = System.Text.RegularExpressions.Regex.Match(layer.ID, @"threedml[_]table([^_]+)",
                            RegexOptions.IgnoreCase);
                        // The match is case-insensitive and can fall anywhere in the ID. For
                        // example, "dbo.ThreeDML_TableA1" is skipped.
                        if (match.Success)
                        {
                            continue;
                        }
                        // Points the adapter at this layer; the type, SRS, bounding box and
                        // metadata reads that follow all refer to it.
                        sfsDataAdapter.OpenConnection(layer);
                        SpatialItem item = new SpatialItem();
                        item.Type = SGLayerToCatalog.GetGeometryType(sfsDataAdapter.GetLayerType());
                        // Layers whose geometry kind has no catalog type are dropped without any
                        // output message.
                        if (item.Type == SpatialItemType.Unsupported)
                        {
                            continue;
                        }
                        SpatialReference sr = SpatialReference.BuildSpatialReference(sfsDataAdapter.GetWKTFull());
                        item.SourceGeoInformation = new GeographicalInformation();
                        var supportedSrsList = sfsDataAdapter.GetSupportedSRSList(null);
                        int srsId = 0;
                        // Only the first SRS entry is read. An "EPSG:n" code in it, with any
                        // letter case and surrounding spaces, sets srsId; for example, "EPSG:2039"
                        // gives 2039.
                        if (supportedSrsList != null && supportedSrsList.Count > 0 && supportedSrsList[0] != null)
                        {
                            var matchId = System.Text.RegularExpressions.Regex.Match(supportedSrsList[0], @"\s*epsg:(\d+)\s*",
                                RegexOptions.IgnoreCase);
                            if (matchId.Success)
                            {
                                // A digit run too long for int throws here, and the layer goes to
                                // the inner catch.
                                srsId = int.Parse(matchId.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                            }
                        }
                        var bbox = sfsDataAdapter.GetBoundingBox();
                        // With no EPSG code, a lat/lon box of non-zero width or height is taken as
                        // 4326. A zero-size box leaves srsId at 0.
                        if (srsId == 0 && bbox.IsLatLon)
                        {
                            if (bbox.Height != 0 || bbox.Width != 0)
                            {
                                srsId = 4326;
                            }
                        }
                        string projWkt = "";
                        projWkt = CatalogAPI.GetWktFromEPSG(srsId);
                        // When no WKT comes back for srsId, including srsId 0, the literal "-1" is
                        // handed to BuildSpatialReference instead of an empty string.
                        if (string.IsNullOrEmpty(projWkt))
                        {
                            projWkt = "-1";
                        }
                        item.SourceGeoInformation.BoundingBox = new Region(bbox.x1, bbox.y1, bbox.x2, bbox.y2);
                        item.SourceGeoInformation.ProjectionSource =
                            SpatialReference.BuildSpatialReference(projWkt, true, false);
                        // ProjectionWKTFull keeps the layer's own WKT, while ProjectionSource
                        // comes from the EPSG code worked out above.
                        item.SourceGeoInformation.ProjectionWKTFull = sr;
                        item.SetSupportedSRS();
                        // A box of all zeros is still catalogued, but it is reported as a BBox
                        // error message.
                        if (bbox.x1 == 0 && bbox.y1 == 0 && bbox.x2 == 0 && bbox.y2 == 0)
                        {
                            outputMessageManager?.Add(importParameters.DataSource.ConnectionStringForDisplay + " " + layer.ID, OutputMessageTypeEnum.Error, 
                                importParameters.DataSource.ConnectionStringForDisplay, layer.ID, layer.ID, null, MessageTypeEnum.BBox);
                        }
                        SpatialReference latLon = SpatialReference.WGS84;
                        long sourcePrecision = 0;
                        long destPrecision = 0;
                        item.LatLonGeoInformation = new GeographicalInformation();
                        // The source box is reprojected to WGS84 for the lat/lon information.
                        item.LatLonGeoInformation.BoundingBox = item.SourceGeoInformation.ProjectionSource.ReprojectTo(latLon, item.SourceGeoInformation.BoundingBox, ref sourcePrecision, ref destPrecision);
                        item.LatLonGeoInformation.ProjectionSource = latLon;

                        var geomColumn = sfsDataAdapter.GetGeomColumn();
                        // RelativePath is the layer ID followed by the bracketed geometry column,
                        // for example "dbo.Roads[Shape]". UpdateFromDataAdapter parses this form
                        // back.
                        item.RelativePath = layer.ID + (!String.IsNullOrEmpty(geomColumn) ? $"[{geomColumn}]" : "");
                        item.Description = sfsDataAdapter.GetBoundingBox().ToString();
                        item.Name = layer.ID;
                        // Each dot-separated part is bracket-quoted and empty parts are dropped;
                        // for example, "dbo.Roads" becomes "[dbo].[Roads]".
                        item.SourceTableName = string.Join(".", layer.ID.Split(new char[] { '.' },
                                                                            StringSplitOptions.RemoveEmptyEntries)
                                                                            .Select(x => $"[{x}]"));
                        item.FeatureCount = sfsDataAdapter.GetFeatureCount();
                        item.DataAdapterAttributes = sfsDataAdapter.GetAttributes();
                        item.DataAdapterLayerType = sfsDataAdapter.GetLayerType();
                        item.DataAdapterSRSList = supportedSrsList;
                        item.DataAdapterProperties = sfsDataAdapter.GetLayerProperties();
                        item.DataAdapterType = sfsDataAdapter.GetType().Name;
                        item.DataAdapterDescription = sfsDataAdapter.GetSourceDescription();
                        item.DataAdapterCacheVersion = sfsDataAdapter.GetCacheVersion();
                        item.DataAdapterHasZValue = false;
                        item.dataSource = cds;
                        // The ID is recorded only after the item is complete, so a layer that
                        // threw earlier is not marked as added and a later duplicate of it is
                        // tried again.
                        addedLayers.Add(layer.ID);
                        results.Add(item);
                    }
                    catch (Exception exInternal)
                    {
                        // A per-layer failure is logged and added as an output message, and the
                        // loop continues.
                        Logger.Error(string.Format(Localization.L._("Scanner_FailedToScan"), cds.ConnectionStringForDisplay, layer.ID), exInternal,
                            importParameters?.DataSource?.Site?.Name);
                        outputMessageManager?.Add(importParameters.DataSource.ConnectionStringForDisplay + " " + layer.ID, OutputMessageTypeEnum.Error, 
                            importParameters.DataSource.ConnectionStringForDisplay, layer.ID, layer.ID,
                            exInternal.Message, MessageTypeEnum.Any);
                    }
                } 
            }
            catch (Exception ex)
            {
                // A failure to connect or to list the layers ends the scan here.
                Logger.Error($"Failed to scan from sql server: {cds.ConnServer}[{cds.ConnDatabase}]", ex,
                    cds?.Site?.Name);
            }
            finally
            {
                sfsDataAdapter?.CloseConnection();
            }
            //AddTempLayers
            if (importParameters.GuiMode)
            {
                // This runs after the connection is closed, including after a failed scan, when
                // the list may be empty or partial.
                CatalogAPI.Instance.AddTempLayers(results, importParameters.Session);
            }
            return results;
        }

        /// <summary>
        /// Builds a fresh adapter from the data source settings and returns its connection check;
        /// no layer is opened.
        /// </summary>
        public bool CheckConnection(CatalogImportParameters importParameters)
        {
            CatalogDataSource cds = importParameters.DataSource;
            // The database argument is null when no database is configured, otherwise the
            // configured database name.
            SFSDataAdapterSql sfsDataAdapter = new SFSDataAdapterSql(cds.ConnServer, cds.ConnUsername, cds.ConnPassword, !String.IsNullOrEmpty(cds.ConnDatabase) ? cds.ConnDatabase : null);
            return sfsDataAdapter.CheckConnection();
        }

        /// <summary>
        /// Returns false for a null item, for a RelativePath the pattern rejects, or on any
        /// exception, and true once the fields are refreshed. Unlike Scan, it does not recompute
        /// the type, boxes or projection.
        /// </summary>
        public bool UpdateFromDataAdapter(SpatialItem spatialItem)
        {
            if (spatialItem == null)
                return false;
            SFSDataAdapterSql adapter = null;
            LayerInfo fl = null;
            CatalogDataSource cds = null;
            try
            {
                // Group 1 is the ID without the trailing bracketed column and group 3 is its last
                // dot-separated part. For example, "dbo.Roads[Shape]" gives ID "dbo.Roads" and
                // Name "Roads"; the column itself is not passed to LayerInfo.
                string pattern = @"^((.+\.)?([^\.\s]+?))(\s*\[[^\]]+\])?$";

                var match = System.Text.RegularExpressions.Regex.Match(spatialItem.RelativePath, pattern);
                if (!match.Success)
                {
                    return false;
                }

                cds = spatialItem.dataSource;
                adapter = new SFSDataAdapterSql(cds.ConnServer, cds.ConnUsername, cds.ConnPassword, !String.IsNullOrEmpty(cds.ConnDatabase) ? cds.ConnDatabase : null);
                fl = new LayerInfo() { ID = match.Groups[1].Value, Name = match.Groups[3].Value };
                    if (adapter != null && fl != null)
                    {
                        adapter.OpenConnection(fl);
                        spatialItem.DataAdapterAttributes = adapter.GetAttributes();
                        spatialItem.DataAdapterLayerType = adapter.GetLayerType();
                        spatialItem.DataAdapterSRSList = adapter.GetSupportedSRSList(null);
                        spatialItem.DataAdapterProperties = adapter.GetLayerProperties();
                        spatialItem.DataAdapterType = adapter.GetType().Name;
                        spatialItem.DataAdapterDescription = adapter.GetSourceDescription();
                        spatialItem.DataAdapterCacheVersion = adapter.GetCacheVersion();
                        spatialItem.DataAdapterHasZValue = false;
                    }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(
                    $"Failed to update layer {spatialItem.CatalogIDDescription} from source",
                    ex, cds?.Site?.Name);
                return false;
            }
            finally
            {
                adapter?.CloseConnection();
            }
        }
    }
}
