/*
 * Catalogs the spatial tables of a PostgreSQL database as feature items through
 * SFSDataAdapterPostgreSQL. Scan opens one connection, lists the layers and, for each one, points
 * the adapter at it and resolves the geometry type and a source projection from the adapter's WKT.
 * It then reprojects the bounding box to WGS84 and copies the feature count and metadata into a
 * SpatialItem. A layer that throws is logged and reported, then ResetConnection closes and reopens
 * the connection before the loop continues. Errors outside the loop end the scan, and the
 * connection is closed in every case. UpdateFromDataAdapter parses an item's RelativePath back
 * into a table ID to refresh its metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Catalog.Model;
using Catalog.Importer;
using IxvaTo.Common;
using System.Text.RegularExpressions;
using Npgsql;
using IxvaTo.Common.Localization;

namespace Catalog.Adapter
{
    public class PostgreSQLAdapter : ICatalogAdapter
    {
        /// <summary>
        /// Returns only fully built items; in GUI mode the same list, even if partial, is also
        /// registered as temporary layers.
        /// </summary>
        public List<SpatialItem> Scan(CatalogImportParameters importParameters, OutputMessageManager outputMessageManager)
        {
            List<SpatialItem> spatialItems = new List<SpatialItem>();

            var dataSource = importParameters.DataSource;

            LanriDor.SFSDataAdapters.SFSDataAdapterPostgreSQL sfsDataAdapter = null;
            try
            {
                sfsDataAdapter = new LanriDor.SFSDataAdapters.SFSDataAdapterPostgreSQL(
                    dataSource.ConnServer,
                    dataSource.ConnPort,
                    dataSource.ConnUsername,
                    dataSource.ConnPassword,
                    dataSource.ConnDatabase);
                sfsDataAdapter.ReuseConnection = true;
                // The connection is opened once, before the layer list is read, and closed only in
                // the finally block.
                sfsDataAdapter.OpenConnection();

                // The cast expects a List<LayerInfo>; any other runtime type throws into the outer
                // catch and no layers are scanned.
                List<LanriDor.SFSDataAdapters.LayerInfo> layers = (List<LanriDor.SFSDataAdapters.LayerInfo>)sfsDataAdapter.GetLayersList();
                // An ID is recorded only after its layer is fully built, so an ID whose earlier
                // attempt failed or was unsupported is tried again.
                HashSet<string> addedLayers = new HashSet<string>();
                foreach (LanriDor.SFSDataAdapters.LayerInfo layerInfo in layers)
                {
                    try
                    {
                        if (addedLayers.Contains(layerInfo.ID))
                        {
                            continue;
                        }
                        // The data source's SkipBBOXCalc setting travels with each layer into
                        // OpenConnection, before the bounding box is requested.
                        layerInfo.SkipBBOXCalc = dataSource.SkipBBOXCalc;
                        sfsDataAdapter.OpenConnection(layerInfo);

                        SpatialItem spatialItem = new SpatialItem();
                        spatialItem.Name = layerInfo.ID;
                        spatialItem.SourceTableName = layerInfo.ID;
                        spatialItem.Description = layerInfo.ID;
                        string geomColumn = sfsDataAdapter.GetGeomColumn();
                        // Stored as ID[column], e.g. public.roads with column geom gives
                        // public.roads[geom], the form UpdateFromDataAdapter parses back.
                        spatialItem.RelativePath = layerInfo.ID + (!string.IsNullOrEmpty(geomColumn) ? $"[{geomColumn}]" : "");
                        spatialItem.Type = Catalog.Adapter.Common.SGLayerToCatalog.GetGeometryType(sfsDataAdapter.GetLayerType());
                        // Unsupported types are dropped silently and are not recorded as added.
                        if (spatialItem.Type == SpatialItemType.Unsupported)
                        {
                            continue;
                        }
                        var sourceProjectionFull = Model.SpatialReference.BuildSpatialReference(sfsDataAdapter.GetWKTFull(), false, true);
                        spatialItem.SourceGeoInformation = new GeographicalInformation();
                        List<string> srsInfo = sfsDataAdapter.GetSupportedSRSList(null);
                        // The source projection here is the adapter's own WKT, not an EPSG lookup;
                        // an empty result becomes the text "-1".
                        string sourceProjection = sfsDataAdapter.GetWKT();
                        if (string.IsNullOrEmpty(sourceProjection))
                        {
                            sourceProjection = "-1";
                        }
                        var layerBBox = sfsDataAdapter.GetBoundingBox();
                        // Only a missing projection is replaced. A lat/lon box with non-zero width
                        // or height switches "-1" to the WGS84 WKT, while a zero-size box stays
                        // "-1".
                        if (sourceProjection == "-1" && layerBBox.IsLatLon)
                        {
                            if (layerBBox.Height != 0 || layerBBox.Width != 0)
                            {
                                sourceProjection = SpatialReference.WGS84.WellKnownText;
                            }
                        }

                        // The box corners are passed to Region in the same x1, y1, x2, y2 order.
                        var bbox = new Region(layerBBox.x1, layerBBox.y1, layerBBox.x2, layerBBox.y2);
                        spatialItem.SourceGeoInformation.BoundingBox = bbox;
                        spatialItem.SourceGeoInformation.ProjectionSource = Model.SpatialReference.BuildSpatialReference(sourceProjection);
                        spatialItem.SourceGeoInformation.ProjectionWKTFull = sourceProjectionFull;
                        spatialItem.SetSupportedSRS();

                        // An all-zero box is reported as a BBox error, but the layer is still
                        // catalogued with it.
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

                        var targetSpatialReference = SpatialReference.WGS84;
                        long exx, eyy;
                        // Both values must be assigned before being passed by ref; their values
                        // afterwards are not used.
                        exx = 0; eyy = 0;
                        spatialItem.LatLonGeoInformation = new GeographicalInformation();
                        // The WGS84 box is reprojected from the ProjectionSource chosen above.
                        spatialItem.LatLonGeoInformation.BoundingBox = spatialItem.SourceGeoInformation.ProjectionSource.ReprojectTo(targetSpatialReference, spatialItem.SourceGeoInformation.BoundingBox, ref exx, ref eyy);
                        spatialItem.LatLonGeoInformation.ProjectionSource = targetSpatialReference;

                        spatialItem.FeatureCount = sfsDataAdapter.GetFeatureCount();
                        spatialItem.DataAdapterAttributes = sfsDataAdapter.GetAttributes();
                        spatialItem.DataAdapterLayerType = sfsDataAdapter.GetLayerType();
                        spatialItem.DataAdapterSRSList = srsInfo;
                        spatialItem.DataAdapterProperties = sfsDataAdapter.GetLayerProperties();
                        spatialItem.DataAdapterType = sfsDataAdapter.GetType().Name;
                        spatialItem.DataAdapterDescription = sfsDataAdapter.GetSourceDescription();
                        spatialItem.DataAdapterCacheVersion = sfsDataAdapter.GetCacheVersion();

                        // PostgreSQL layers are not checked for Z values; the flag is always
                        // false.
                        spatialItem.DataAdapterHasZValue = false;
                        spatialItem.dataSource = dataSource;

                        addedLayers.Add(layerInfo.ID);
                        spatialItems.Add(spatialItem);
                    }
                    catch (Exception ex)
                    {
                        // Logged with the localized Scanner_FailedToScan text and, when a message
                        // manager exists, also reported with the exception message.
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
                        // After every failed layer the connection is closed and reopened. The next
                        // layer then starts on a fresh connection rather than the one in use when
                        // the error occurred.
                        ResetConnection(sfsDataAdapter);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from construction, opening or layer listing are logged only, with the
                // server and database names.
                LanriDor.Logger.Error(string.Format("Failed to scan from postgre server: {0}[{1}]", dataSource.ConnServer, dataSource.ConnDatabase), ex, dataSource?.Site?.Name);
            }
            finally
            {
                if (sfsDataAdapter != null)
                {
                    // Closes the connection whether the loop completed or the outer catch ran.
                    sfsDataAdapter.CloseConnection();
                }
            }

            if (importParameters.GuiMode)
            {
                Catalog.Model.CatalogAPI.Instance.AddTempLayers(spatialItems, importParameters.Session);
            }

            return spatialItems;
        }
        /// <summary>
        /// A null adapter is ignored. A failure in either the close or the reopen step is logged
        /// and swallowed, so the scan loop always continues.
        /// </summary>
        private static void ResetConnection(LanriDor.SFSDataAdapters.SFSDataAdapterPostgreSQL adapter)
        {
            try
            {
                if (adapter != null)
                {
                    adapter.CloseConnection();
                    adapter.OpenConnection();
                }
            }
            catch (Exception ex) { LanriDor.Logger.Error("Failed to reset postgre connection", ex); }
        }
        /// <summary>
        /// Runs a scalar count query made by putting fromStr into the {0} slot of
        /// queryFeatureCount, after applying the adapter's SSL certificate setup to a non-null
        /// connection. The result's text is parsed as a long with invariant culture. A null result,
        /// an unparseable value or any exception gives 0, so a failure looks the same as an empty
        /// table.
        /// </summary>
        private long GetFeatureCount(string queryFeatureCount, string fromStr, NpgsqlConnection conn)
        {
            try
            {
                if (conn != null)
                {
                    LanriDor.SFSDataAdapters.SFSDataAdapterPostgreSQL.SetPgSslCertificate(conn);
                }
                using (var cmd = new Npgsql.NpgsqlCommand(string.Format(queryFeatureCount, fromStr), conn))
                {
                    var val = cmd.ExecuteScalar();
                    if (val != null)
                    {
                        return long.Parse(val.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }
            catch { }
            return 0;
        }
        /// <summary>
        /// Maps upper-case geometry type names to item types. Plain and M variants of points, lines
        /// and polygons map to their feature type, and GEOMETRY and collections map to
        /// FeatureComplex. Matching is exact and case-sensitive, so "point" or "POINTZ" falls to
        /// Unsupported.
        /// </summary>
        private static SpatialItemType GetGeometryType(string geometryTypeName)
        {
            switch (geometryTypeName)
            {
                case "POINT":
                case "POINTM":
                case "MULTIPOINT":
                case "MULTIPOINTM":
                    {
                        return SpatialItemType.FeaturePoint;
                    }
                case "LINESTRING":
                case "LINESTRINGM":
                case "MULTILINESTRING":
                case "MULTILINESTRINGM":
                    {
                        return SpatialItemType.FeatureLine;
                    }
                case "POLYGON":
                case "POLYGONM":
                case "MULTIPOLYGON":
                case "MULTIPOLYGONM":
                    {
                        return SpatialItemType.FeaturePolygon;
                    }
                case "GEOMETRY":
                case "GEOMETRYCOLLECTION":
                case "GEOMETRYCOLLECTIONM":
                    {
                        return SpatialItemType.FeatureComplex;
                    }
                default:
                    {
                        return SpatialItemType.Unsupported;
                    }
            }
        }
        /// <summary>
        /// Builds a fresh adapter from the data source and returns its own connection check;
        /// DataSource must be non-null.
        /// </summary>
        public bool CheckConnection(CatalogImportParameters importParameters)
        {
            var catalogDataSource = importParameters.DataSource;
            var sfsDataAdapterOracle = new LanriDor.SFSDataAdapters.SFSDataAdapterPostgreSQL(
                    catalogDataSource.ConnServer,
                    catalogDataSource.ConnPort,
                    catalogDataSource.ConnUsername,
                    catalogDataSource.ConnPassword,
                    catalogDataSource.ConnDatabase);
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
                // Group 1 is the table ID without the bracketed column and group 3 its last dotted
                // segment. Example: public.roads[geom] gives public.roads and roads.
                string regex_layerNameWithCroodColumnExtractRegex = "^((.+\\.)?([^\\.\\s]+?))(\\s*\\[[^\\]]+\\])?$";
                Match match = Regex.Match(spatialItem.RelativePath, regex_layerNameWithCroodColumnExtractRegex);
                // A path that does not fit, such as an empty string, returns true with nothing
                // updated. A null RelativePath throws and is logged, returning false.
                if (!match.Success)
                {
                    return true;
                }
                dataSource = spatialItem.dataSource;
                sfsDataAdapter = new LanriDor.SFSDataAdapters.SFSDataAdapterPostgreSQL(
                        dataSource.ConnServer,
                        dataSource.ConnPort,
                        dataSource.ConnUsername,
                        dataSource.ConnPassword,
                        dataSource.ConnDatabase);
                // Only ID and Name are set; the bracketed column is not passed on.
                layerInfo = new LanriDor.SFSDataAdapters.LayerInfo
                {
                    ID = match.Groups[1].Value,
                    Name = match.Groups[3].Value
                };

                if (sfsDataAdapter != null && layerInfo != null)
                {
                    // SkipBBOXCalc is copied as in Scan, so the layer is opened with the same
                    // setting.
                    layerInfo.SkipBBOXCalc = dataSource.SkipBBOXCalc;
                    sfsDataAdapter.OpenConnection(layerInfo);
                    spatialItem.DataAdapterAttributes = sfsDataAdapter.GetAttributes();
                    spatialItem.DataAdapterLayerType = sfsDataAdapter.GetLayerType();
                    spatialItem.DataAdapterSRSList = sfsDataAdapter.GetSupportedSRSList(null);
                    spatialItem.DataAdapterProperties = sfsDataAdapter.GetLayerProperties();
                    spatialItem.DataAdapterType = sfsDataAdapter.GetType().Name;
                    spatialItem.DataAdapterDescription = sfsDataAdapter.GetSourceDescription();
                    spatialItem.DataAdapterCacheVersion = sfsDataAdapter.GetCacheVersion();

                    // As in Scan, the Z flag is always false for PostgreSQL.
                    spatialItem.DataAdapterHasZValue = false;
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
                if (sfsDataAdapter != null)
                {
                    // Closes the layer connection on success or failure. On the early return no
                    // adapter exists yet.
                    sfsDataAdapter.CloseConnection();
                }
            }
        }
    }
}
