/*
 * Serves a shapefile, GeoPackage or SQLite file from a folder as a WFS feature layer through the
 * GdalLayer wrapper. OpenConnection opens the file and caches its feature count. Reads set spatial
 * and attribute filters on that single OGR layer, reset its reading position and pass it to the
 * WFS translator. Edits and transactions go to GdalLayer together with a shared list of affected
 * blocks. CloseConnection disposes the layer, so OpenConnection must run again before further
 * reads or edits.
 */
using LanriDor.SFSDataAdapters.Filter;
using IxvaTo.Common.Localization;
using OSGeo.OGR;
using System.Text.RegularExpressions;
using IxvaTo.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// Use shp files as source data
    /// </summary>
    [DataAdapter]
    [LocalizedName("Shape_Name")]
    public class SFSDataAdapterShapeFolder : SFSDataAdapterWFSFolderBase, IWFSDataProviderTransactional
    {
        /// <summary>
        /// Set by OpenConnection and disposed by CloseConnection; most members read it.
        /// </summary>
        private GdalLayer _gdalLayer = null;
        private long _featureCount;

        /// <summary>
        /// Column name given to TableInformation when where-clauses are built.
        /// </summary>
        private const string ID_COLUMN_NAME = "FID";

        /// <summary>
        /// Enables spatialite support in the GDAL library
        /// </summary>
        /// <param name="verbose"></param>
        /// <returns></returns>
        [DllImport("gdal", CallingConvention = CallingConvention.Cdecl)]
        private static extern void spatialite_init(int verbose);

        /// <summary>
        /// Runs once before first use and registers the native GDAL libraries; spatialite is
        /// initialised on Windows only.
        /// </summary>
        static SFSDataAdapterShapeFolder()
        {
            NativeHelper.RegisterNativeDirectory();
            NativeHelper.RegisterGDAL();

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                spatialite_init(0);
            }
        }

        /// <summary>
        /// Passed to every edit call on GdalLayer and exposed through AffectedBlocks.
        /// </summary>
        private List<LayerBlock> _affectedBlocks = new List<LayerBlock>();

        /// <summary>
        /// Shapefile folder adapter
        /// </summary>
        /// <param name="path">Path to shape file folder</param>
        public SFSDataAdapterShapeFolder([LocalizedName("Shape_Path")] string path)
            : base(path)
        {
        }

        public override void OpenConnection(LayerInfo layerInfo)
        {
            base.OpenConnection(layerInfo);
            // The folder check is skipped when FolderPath is empty.
            if (!string.IsNullOrEmpty(FolderPath) && !Directory.Exists(FolderPath))
                throw new DirectoryNotFoundException(string.Format(System.Globalization.CultureInfo.CurrentCulture, Localization.L._("FolderBase_DirectoryDoesNotExists"), FolderPath));

            // FullPath wins; otherwise the ID, a folder-relative path as produced by
            // GetLayersList, is joined to FolderPath.
            string fileName = layerInfo.FullPath;
            if (string.IsNullOrEmpty(fileName))
                fileName = Path.Combine(FolderPath, layerInfo.ID.Trim());

            string extension = Path.GetExtension(fileName);
            extension = extension == null ? "" : extension.ToLower();
            // GeoPackage and SQLite files can hold several layers, so the trimmed ID is also
            // passed as the layer name, and only these formats pass IsTransactional through; any
            // other extension gets false for that flag.
            if (extension == ".gpkg" || extension == ".sqlite")
            {
                _gdalLayer = new GdalLayer("", fileName, layerInfo.ID.Trim(), layerInfo.IsTransactional && (extension == ".gpkg" || extension == ".sqlite"));
            }
            else
            {
                _gdalLayer = new GdalLayer("", fileName, false);
            }


            // получим количество объектов в слое
            try
            {
                // Argument 1 makes OGR compute the count even when that means scanning the file;
                // any failure gives 0.
                _featureCount = _gdalLayer.Layer.GetFeatureCount(1);
            }
            catch
            {
                _featureCount = 0;
            }

            // Runs after _gdalLayer is assigned, because GetLayerType reads it.
            this.WFSTranslator.Init(_layerInfo.Name, GetLayerType());
        }

        public override long GetFeatureCount()
        {
            return _featureCount;
        }

        public override List<LayerAttribute> GetAttributes()
        {
            return _gdalLayer.GetAttributes();
        }

        public override LayerBlock GetBoundingBox()
        {
            return _gdalLayer.GetBoundingBox();
        }

        public override LayerType GetLayerType()
        {
            return _gdalLayer.GetLayerType();
        }

        public override List<string> GetSupportedSRSList(string defaultWKT)
        {
            return _gdalLayer.GetSupportedSRSList(defaultWKT);
        }

        public override string GetWellKnowText()
        {
            return _gdalLayer.GetWellKnowText();
        }

        public override CacheData GetData(LayerBlock block,
            List<LayerAttribute> attributes,
            int? maxFeatureCount,
            FilterFactory filter)
        {
            // Distinct requests are refused; every other read goes through the filter-based path.
            if (filter.IsDistinct)
            {
                throw new Exception("PropertyUniqueValues filter is not supported for shape files");
            }
            return GetData_NoSql(block, attributes, maxFeatureCount, filter); 
        }

        /// <summary>
        /// read data via SQL 
        /// </summary>
        /// <param name="block"></param>
        /// <param name="attributes"></param>
        /// <param name="maxFeatureCount"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        private CacheData GetData_Sql(LayerBlock block, 
            List<LayerAttribute> attributes,
            int? maxFeatureCount,
            FilterFactory filter)
        {
            Geometry geom = null;
            if (block != null)
            {
                // Closed ring x1 y1, x1 y2, x2 y2, x2 y1, back to x1 y1, handed to ExecuteSQL as
                // the spatial filter.
                geom = Geometry.CreateFromWkt(string.Format(CultureInfo.InvariantCulture, "POLYGON(({0} {1},{0} {3},{2} {3},{2} {1},{0} {1} ))", block.x1, block.y1, block.x2, block.y2));
            }
            string sql = string.Empty;
            var distinct = filter.IsDistinct ? " distinct " : string.Empty;
            sql = "select " + distinct + string.Join(",", attributes.ConvertAll(a => GetSafeName(a.Name)).ToArray()) + " from " + GetSafeName(_gdalLayer.Layer.GetName());

            var extraFilters = new List<string>();
            // FIDs can be <= 0, so override generated FIDs filter with negative FIDs
            var tableInformation = new TableInformation(attributes, _layerInfo.ID, ID_COLUMN_NAME);
            if (filter.WhereClauseBuilder != null)
            {
                var where = filter.WhereClauseBuilder.GetSql(null, tableInformation);
                where = where.Replace(Restrictions.True().GetSql(null, tableInformation), "FID != -1");
                extraFilters.Add(where);
            }


            if (extraFilters.Count > 0)
            {
                sql = sql + " where " + string.Join(" AND ", extraFilters.ToArray());
            }

            // The result set is released in finally, so it is freed even when conversion throws;
            // geom is disposed afterwards.
            using (geom)
            {
                Layer layer = null;
                try
                {
                    layer = _gdalLayer.DataSource.ExecuteSQL(sql, geom, string.Empty);
                    return WFSTranslator.ConvertToCacheData(new SFSDataSetOGR(layer, maxFeatureCount), block, !filter.IsDistinct);
                }
                finally
                {
                    if (layer != null)
                        _gdalLayer.DataSource.ReleaseResultSet(layer);
                }
            }
        }

        /// <summary>
        /// read data with attributes filter and extended BBOX
        /// </summary>
        /// <param name="block"></param>
        /// <param name="attributes"></param>
        /// <param name="maxFeatureCount"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        private CacheData GetData_NoSql(LayerBlock block, 
            List<LayerAttribute> attributes,
            int? maxFeatureCount,
            FilterFactory filter)
        {
            Geometry geom = null;
            if (block != null)
            {
                // Margin is 0.000001 for lat/lon blocks and 0.01 in projected units.
                double extendValue = block.IsLatLon ? 0.000001 : 0.01;
                // сдвигаем границы фильтра, чтобы отсечь объекты которые попали в блок частично - иначе GDAL/OGR будет рисовать объекты частично

                var extendedBlock = GetExtendedBlock(block, extendValue);

                using (geom = Geometry.CreateFromWkt(string.Format(CultureInfo.InvariantCulture,
                         "POLYGON(({0} {1},{0} {3},{2} {3},{2} {1},{0} {1} ))",
                         extendedBlock.x1, extendedBlock.y1, extendedBlock.x2, extendedBlock.y2)))
                {
                    _gdalLayer.Layer.SetSpatialFilter(geom);
                }
            }
            else
            {
                // Filters persist on the shared OGR layer between calls, so a read without a block
                // must clear the previous spatial filter; the same holds for the attribute filter
                // below.
                _gdalLayer.Layer.SetSpatialFilter(null);
            }

            //apply WFS filter
            var tableInformation = new TableInformation(attributes, _layerInfo.ID, ID_COLUMN_NAME);
            if (filter.WhereClauseBuilder != null)
            {
                var where = filter.WhereClauseBuilder.GetSql(null, tableInformation);
                //Since we convert the attributes with the same conditions,
                //the only one case to hit the following code is that when WHERE IN FILLTER DOES NOT INCLUDE ANY FILTER
                if (_gdalLayer.DataSource.GetDriver().name != "GPKG" && _gdalLayer.DataSource.GetDriver().name != "SQLite")
                    where = where.Replace(Restrictions.True().GetSql(null, tableInformation), "FID != -1");

                // The attribute filter is set when a where-clause exists and cleared otherwise.
                _gdalLayer.Layer.SetAttributeFilter(where);
            }
            else
            {
                _gdalLayer.Layer.SetAttributeFilter(null);
            }

            // Restarts iteration at the first feature so the new filters apply from the start.
            _gdalLayer.Layer.ResetReading();
            return WFSTranslator.ConvertToCacheData(new SFSDataSetOGR(_gdalLayer.Layer, maxFeatureCount, attributes), block, !filter.IsDistinct);
        }

        /// <summary>
        /// returns extended data block 
        /// </summary>
        /// <param name="block"></param>
        /// <returns></returns>
        private LayerBlock GetExtendedBlock(LayerBlock block, double extendValue)
        {
            double x1 = Math.Min(block.x1 - extendValue, block.x2 - extendValue);
            double x2 = Math.Max(block.x1 + extendValue, block.x2 + extendValue);
            double y2 = Math.Max(block.y1 + extendValue, block.y2 + extendValue);
            double y1 = Math.Min(block.y1 - extendValue, block.y2 - extendValue);

            var extendedBlock = new LayerBlock(x1, y2, x2, y1, block.IsLatLon);
            return extendedBlock;
        }

        public override bool IsExistsData(LayerBlock block)
        {
            var wkt = string.Format(CultureInfo.InvariantCulture,
                "POLYGON(({0} {1},{0} {3},{2} {3},{2} {1},{0} {1} ))",
                block.x1, block.y1, block.x2, block.y2);
            // st_intersects works with spatialite only!
            Layer ds = null;
            // For paths ending in .sqlite or .gpkg (any case, trailing spaces allowed), an
            // st_intersects query on the column named geom runs first; a hit returns true at once,
            // otherwise the generic test below runs.
            if (Regex.IsMatch(_layerInfo?.FullPath ?? "", @"[.](sqlite|gpkg)\s*$", RegexOptions.IgnoreCase))
            {
                try
                {
                    ds = _gdalLayer.DataSource.ExecuteSQL(
                       $"select * from {GetSafeName(_gdalLayer.Layer.GetName())} where st_intersects(geom,st_geomfromtext('{wkt}'))", null, null);
                    using (var f = ds?.GetNextFeature())
                    {
                        if (f != null) // there is a feature in this block
                            return true;
                    }
                }
                finally
                {
                    if (ds != null)
                        _gdalLayer.DataSource.ReleaseResultSet(ds);
                }
            }
            ds = null;
            try
            {
                // Generic test: select all rows with the block polygon as the OGR spatial filter;
                // any returned feature means data exists.
                ds = _gdalLayer.DataSource.ExecuteSQL("select * from " + GetSafeName(_gdalLayer.Layer.GetName()),
                    Geometry.CreateFromWkt(wkt), string.Empty);
                using (var f = ds.GetNextFeature())
                {
                    return (f != null); // there is the feature in this block
                }
            }
            finally {
                if (ds != null)
                    _gdalLayer.DataSource.ReleaseResultSet(ds);
            }

        }

        /// <summary>
        /// The field is nulled after disposal, so a second call does nothing.
        /// </summary>
        public override void CloseConnection()
        {
            if (_gdalLayer != null)
                _gdalLayer.Dispose();
            _gdalLayer = null;
        }

        public override List<LayerInfo> GetLayersList()
        {
            List<LayerInfo> result = new List<LayerInfo>();
            // The trailing separator lets Replace strip the folder prefix, e.g. folder /data and
            // file /data/roads/a.shp give ID roads/a.shp and name a; Linux uses '/', other
            // platforms '\'.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                if (!FolderPath.EndsWith("/"))
                    FolderPath += "/";
            }
            else if (!FolderPath.EndsWith("\\"))
                FolderPath += "\\";

            // Subfolders are searched too, and only .shp files are listed.
            string[] files = Directory.GetFiles(FolderPath, "*.shp", SearchOption.AllDirectories);

            foreach (string f in files)
            {
                string name = Path.GetFileNameWithoutExtension(f);
                string id = f.Replace(FolderPath, string.Empty);
                result.Add(new LayerInfo { ID = id, Name = name });
            }

            return result;
        }

        /// <summary>
        /// Always reports usable, with an empty reason.
        /// </summary>
        public override bool CanBeUsed(out string failReason)
        {
            failReason = string.Empty;
            return true;
        }

        public override bool TestUTF8Capability()
        {
            return _gdalLayer.TestUTF8Capability();
        }

        /// <summary>
        /// Создает индекс в базе данных
        /// </summary>
        public void RebuildIndex()
        {
            string fileName = null;
            string indexPath = null;
            try
            {
                // Only ESRI Shapefile sources are indexed; other drivers return before any check
                // or warning.
                if (_gdalLayer.DataSource.GetDriver().GetName() != "ESRI Shapefile")
                {
                    return;
                }

                fileName = Path.Combine(this.FolderPath, this._layerInfo.ID);
                // The index file is expected next to the shapefile with the .qix extension; if it
                // is absent afterwards, a warning is logged, including when opening or indexing
                // threw.
                indexPath = Path.ChangeExtension(fileName, "qix");
                SFSDataAdapterShapeFolder.CreateDBIndex(fileName);
            }
            catch (Exception e)
            {
                Logger.Error(string.Format(System.Globalization.CultureInfo.CurrentCulture, Localization.L._("Shape_FailedToCreateIndex"), this._layerInfo.Name), e);
            }

            if (!File.Exists(indexPath))
            {
                Logger.Warn(string.Format(System.Globalization.CultureInfo.CurrentCulture, Localization.L._("Shape_IndexNotCreated"), fileName));
            }
        }

        /// <summary>
        /// Wraps a layer name in double quotes for OGR SQL, backslash-escaping embedded double
        /// quotes.
        /// </summary>
        private static string GetSafeName(string name)
        {
            return "\"" + name.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Opens the file for update (second argument 1) and indexes only its first layer; throws
        /// when the file cannot be opened.
        /// </summary>
        public static void CreateDBIndex(string filePath)
        {
            using (var dataSource = Ogr.Open(filePath, 1))
            {
                if (dataSource == null)
                {
                    throw new Exception(string.Format(System.Globalization.CultureInfo.CurrentCulture, Localization.L._("Shape_CouldNotOpenFile"), filePath));
                }

                using (var firstLayer = dataSource.GetLayerByIndex(0))
                {
                    string sql = "CREATE SPATIAL INDEX ON " + GetSafeName(firstLayer.GetName());
                    dataSource.ExecuteSQL(sql, null, string.Empty);
                }
            }
        }

		/// <summary>
		/// Edit calls delegate to GdalLayer with the shared _affectedBlocks list; the transaction
		/// calls below delegate unchanged.
		/// </summary>
		public int Update(List<LayerAttribute> attributes, Dictionary<string, string> propertiesToUpdate, AbstractCriterion criterion)
		{
			return _gdalLayer.Update(attributes, propertiesToUpdate, criterion, _affectedBlocks);
		}

		public int Delete(List<LayerAttribute> attributes, AbstractCriterion criterion)
		{
			return _gdalLayer.Delete(attributes, criterion, _affectedBlocks);
		}

		public string Insert(List<LayerAttribute> attributes, Dictionary<string, string> properties)
		{
			return _gdalLayer.Insert(attributes, properties, _affectedBlocks);
		}

		public void BeginTransaction()
		{
			_gdalLayer.BeginTransaction();

		}

		public void CommitTransaction()
		{
			_gdalLayer.CommitTransaction();
		}

		public void RollbackTransaction()
		{
			_gdalLayer.RollbackTransaction();
		}

		/// <summary>
		/// Exposes the live list itself, not a snapshot.
		/// </summary>
		public IEnumerable<LayerBlock> AffectedBlocks => _affectedBlocks;
	}
}
