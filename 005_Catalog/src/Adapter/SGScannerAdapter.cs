/*
 * Finds spatial layers in files under a data source's connection path and turns each one into a
 * SpatialItem for the catalog. Scan calls ScanLayers. ScanLayers gathers candidate files, skips
 * ignored extensions and picks the first suitable source adapter definition for each file. The
 * file then takes one of two routes by that adapter's type. GeoPackage/SQLite packages, 3DML
 * meshes and feature files are read through an SFSDataAdapter and the SFS overload of
 * BuildSpatialItem. All other types are opened as a SourceAdapter and built by the other overload.
 * A failure in one file is logged and sent to the OutputMessageManager, and scanning carries on.
 * UpdateFromDataAdapter and RebuildIndexForShapeFile reopen an existing item's data later, to
 * refresh its adapter fields or rebuild a shapefile index.
 */
namespace Catalog.Adapter
{
  using Catalog.Adapter.Common;
  using Catalog.Importer;
  using Catalog.Model;
  using LanriDor;
  using LanriDor.SFSDataAdapters;
  using IxvaTo.Common;
  using IxvaTo.Common.Localization;
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Text.RegularExpressions;
  
  /// <summary>
  /// Catalog adapter for file-folder data sources; its only instance state is the read-only ignore
  /// list, so one instance can run many scans.
  /// </summary>
  public class SGScannerAdapter : ICatalogAdapter
  {
    /**
     * Scan files to look for all valid file.
     * @param importParameters - Scan parameter.
     * @param outputMessageManager - output message manager.
     */
    public virtual List<SpatialItem> Scan(CatalogImportParameters importParameters, OutputMessageManager outputMessageManager)
    {
      // In GUI mode the found layers are also registered with CatalogAPI as temporary layers for
      // the session; the same list is returned in both modes.
      List<SpatialItem> layers = ScanLayers(importParameters, outputMessageManager);

      if (importParameters.GuiMode)
        CatalogAPI.Instance.AddTempLayers(layers, importParameters.Session);
      return layers;
    }

    /// <summary>
    /// get files from dir with search option  
    /// </summary>
    /// <param name="dir">folder path</param>
    private void GetFiles(string dir, string searchPattern, SearchOption searchOption, List<string> resultFiles)
    {
      // Results are appended to the caller's list rather than replacing it, so several calls can
      // accumulate into one list; a null list makes the call do nothing.
      if (resultFiles == null)
        return;

      // A directory that cannot be listed (missing, access denied) is silently skipped, so one bad
      // folder costs only its own files and the scan goes on.
      try
      {
        resultFiles.AddRange(Directory.GetFiles(dir, searchPattern, SearchOption.TopDirectoryOnly));
      }
      catch
      {
      }

      if (searchOption == SearchOption.TopDirectoryOnly)
        return;

      try
      {
        // Subfolders are found with the same pattern and recursed one level at a time, each level
        // in its own try/catch, so a failure deep in the tree skips only that subtree; only file
        // paths are ever added, never directory paths.
        foreach (string d in Directory.GetDirectories(dir, searchPattern, SearchOption.TopDirectoryOnly))
        {
          GetFiles(d, searchPattern, SearchOption.AllDirectories, resultFiles);
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// Scan the specified data source to discover SGMC layers.
    /// </summary>
    /// <param name="importParameters">Scan parameter.</param>
    /// <param name="outputMessageManager">Output message manager.</param>
    /// <returns> list of <see cref="SpatialItem"/> found.
    /// </returns>
    protected List<SpatialItem> ScanLayers(CatalogImportParameters importParameters, OutputMessageManager outputMessageManager)
    {

      // Native libraries and GDAL are registered before any file is opened, because the adapters
      // and OGR calls below depend on them.
      NativeHelper.RegisterNativeDirectory();
      NativeHelper.RegisterGDAL();

      List<SpatialItem> result = new List<SpatialItem>();
      List<string> allFiles = new List<string>();
      string basePath = importParameters.DataSource.ConnPath;
      var paths = new List<string>();
      // Explicit relative paths limit the scan to just those entries, each combined with the base
      // path, e.g. base "C:\data" and "roads.shp" give "C:\data\roads.shp"; with none given, the
      // base folder itself is listed, recursively when ScanSubFolders is set.
      if (importParameters.RelativePathes.Count() > 0)
      {
        paths = importParameters.RelativePathes.Select(x => Path.Combine(basePath, x)).ToList();
      }
      else
      {
        GetFiles(basePath, "*", importParameters.ScanSubFolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly, paths);
      }

      foreach (var path in paths)
      {
        // An entry that is a directory expands into its files under the same ScanSubFolders rule;
        // anything else, including a path that does not exist, is passed on unchanged and treated
        // as a file.
        if (Directory.Exists(path))
        {
          var files = new List<string>();
          GetFiles(path, "*", importParameters.ScanSubFolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly, files);
          allFiles.AddRange(files);
        }
        else
        {
          allFiles.Add(path);
        }
      }


      foreach (string fullPath in allFiles)
      {
        // Declared outside the try so the finally block can close whichever SFS adapter this file
        // ended up with, on success, on error and on continue.
        SFSDataAdapter adapter = null;
        string relativePath = GetRelativePath(fullPath, basePath);
        CatalogDataSource datasource = importParameters.DataSource;
        try
        {
          // The extension is lowercased before lookup, so ".3DMP" is ignored just like ".3dmp";
          // continue inside the try still runs the finally block.
          if (m_IgnoreFileTypes.Contains(Path.GetExtension(fullPath).ToLower()))
            continue;

          // Package detection is by extension only and case-insensitive, so "a.GPKG" counts as a
          // package.
          bool isPackage = Path.GetExtension(fullPath).ToLower() == ".gpkg" || Path.GetExtension(fullPath).ToLower() == ".sqlite";
          List<LayerInfo> packageLayers = new List<LayerInfo>();

          // Picks the first definition that suits this file, after narrowing by the requested
          // FileType; a file with no suitable adapter is skipped with no message.
          var adapter2 = GetSourceAdapter(importParameters.Adapters.ToList(), importParameters.FileType, fullPath);

          if (isPackage)
          {
            if (adapter2 == null)
              continue;

            // For packages, layer names are listed through the GDAL source adapter, while the
            // shape-folder SFS adapter rooted at the base path reads each layer's details.
            adapter = new SFSDataAdapterShapeFolder(basePath);
            packageLayers.AddRange(GetGeoPkgLayers(fullPath, relativePath, adapter2, datasource, outputMessageManager));
          }
          else
          {
            if (adapter2 == null)
              continue;

            // (T & Mesh) == T is true when every flag in the adapter's type is also in Mesh;
            // Open3DML is excluded so it falls through to the generic SourceAdapter route.
            if ((adapter2.Type & SpatialItemType.Mesh) == adapter2.Type && adapter2.Type != SpatialItemType.Open3DML)
            {
              adapter = new SFSDataAdapter3DMLFolder(basePath);
              // A 3DML file yields one layer per active project it contains.
              packageLayers.AddRange(Get3dmlLayers(fullPath, relativePath, datasource, outputMessageManager));
            }
            else if ((adapter2.Type & SpatialItemType.Feature) == adapter2.Type)
            {
              // A feature file is a single layer whose ID is its relative path and whose Name is
              // the file name without extension.
              adapter = new SFSDataAdapterShapeFolder(basePath);
              string fileName = Path.GetFileNameWithoutExtension(fullPath);
              string id = relativePath;
              packageLayers.Add(new LayerInfo { ID = id, Name = fileName });
            }
            else
            {
              // All other types (rasters, Open3DML and the rest) are opened directly;
              // ScanLayerInfo has already reported any failure and returns null in that case.
              var item = ScanLayerInfo(relativePath, importParameters, outputMessageManager, adapter2);
              if (item != null)
                result.Add(item);
              if (item != null)
              {
                // An item with a blank relative path is only logged for the administrator; it
                // stays in the result.
                if (item.RelativePath == null || item.RelativePath.Trim() == "")
                {
                  Logger.Admin(Localization.L._("Scanner_ErrorScanningFile", fullPath, item.Name, item.RelativePath));
                }
              }
              continue;
            }
          }

          // The same SFS adapter serves every layer of this file: BuildSpatialItem opens a
          // connection per layer, and the finally block closes it once after the loop.
          foreach (var pkgLyr in packageLayers)
          {
            // Only package layers get a layer name; 3DML and feature layers pass null, so their
            // Name and Description fall back to the file name and relative path, and several
            // projects of one 3DML file share those values.
            var item = BuildSpatialItem(fullPath, relativePath, adapter, pkgLyr, importParameters, outputMessageManager, isPackage ? pkgLyr.ID : null);
            if (item != null)
              result.Add(item);
          }
        }
        catch (Exception ex)
        {
          // Any error for this file is logged and reported with the display connection string and
          // relative path, then the loop moves on to the next file.
          Logger.Error(Localization.L._("Scanner_FailedToScanFile", fullPath, ex, importParameters?.DataSource?.Site?.Name));
          if (outputMessageManager != null)
            outputMessageManager.Add(importParameters.DataSource.ConnectionStringForDisplay + " " + relativePath, OutputMessageTypeEnum.Error, importParameters.DataSource.ConnectionStringForDisplay, relativePath, null, ex.Message);
        }
        finally
        {
          if (adapter != null)
          {
            adapter.CloseConnection();
          }
          adapter = null;
        }
      }
      return result;
    }

    /// <summary>
    /// read the layer info from sqlite format. such as .gpkg, .sqlite
    /// </summary>
    private List<LayerInfo> GetSqliteLayers(string fullpath, CatalogImportParameters importParameters, OutputMessageManager outputMessageManager)
    {
      // Lists the layers of a SQLite-based file through the OGR "SQLite" driver, using each
      // layer's name as both ID and Name.
      List<LayerInfo> results = new List<LayerInfo>();

      string driverName = "SQLite";
      using (OSGeo.OGR.Driver driver = OSGeo.OGR.Ogr.GetDriverByName(driverName))
      {
        // Without the driver, or when the file cannot be opened, an empty list is returned after
        // logging.
        if (driver == null)
        {
          Logger.Error(Localization.L._("Scanner_FailedToOpenDriver", fullpath, driverName));
          return results;
        }

        // The second argument 0 opens the data source read-only, as OGR's update flag.
        OSGeo.OGR.DataSource dataSource = driver.Open(fullpath, 0);
        if (dataSource == null)
        {
          Logger.Error(Localization.L._("Scanner_FailedToOpenFile", fullpath));
          return results;
        }

        int count = dataSource.GetLayerCount();
        for (int i = 0; i < count; i++)
        {
          string relativepath = "";

          // A failure on one layer index is logged and reported under that index, and the
          // remaining layers are still read.
          try
          {
            using (OSGeo.OGR.Layer layer = dataSource.GetLayerByIndex(i))
            {
              if (layer == null)
                continue;
              string layerName = layer.GetName();

              string id = layer.GetName();
              results.Add(new LayerInfo { ID = id, Name = layerName, FullPath = fullpath });

              layer.Dispose();
            }
          }
          catch (Exception ex)
          {
            Logger.Error(string.Format(Localization.L._("Scanner_FailedToScan"), fullpath, i.ToString(), relativepath), ex, importParameters?.DataSource?.Site?.Name);
            if (outputMessageManager != null)
              outputMessageManager.Add(fullpath + " " + i.ToString(), OutputMessageTypeEnum.Error, fullpath, i.ToString(), relativepath, ex.Message);
          }

        }
        driver.Dispose();
        dataSource.Dispose();
      }

      GC.Collect();

      return results;
    }

    /// <summary>
    /// Lists a GeoPackage/SQLite file's layers through a GDAL source adapter, using each layer name
    /// as both ID and Name so BuildSpatialItem can later receive it as the layer name.
    /// </summary>
    private IEnumerable<LayerInfo> GetGeoPkgLayers(string fullPath, string relativePath, SourceAdapterDefinition adapterDefinition, CatalogDataSource catalogDatasource, OutputMessageManager outputMessageManager)
    {
      List<LayerInfo> results = new List<LayerInfo>();
      try
      {
        using (var adapter = adapterDefinition.Open(fullPath, false))
        {
          // The opened adapter must be a GDALSourceAdapter; any other type throws here, is caught
          // below and yields an empty list.
          var gdalSourceAdapter = (GDALSourceAdapter)adapter;
          int layerCount = gdalSourceAdapter.GetLayerCount();
          for (int i = 0; i < layerCount; i++)
          {
            // The loop treats layer 0 as already selected after Open, so it switches layers only
            // for later indexes.
            if (i != 0)
              gdalSourceAdapter.SetLayerByIndex(i);
            var layerName = gdalSourceAdapter.GetLayerName();
            results.Add(new LayerInfo { ID = layerName, Name = layerName, FullPath = fullPath });
          }
        }
      }
      catch (Exception ex)
      {
        Logger.Error(Localization.L._("Scanner_FailedToScanGeoPackage", fullPath, ex, catalogDatasource?.Site?.Name));
        if (outputMessageManager != null)
          outputMessageManager.Add(fullPath, OutputMessageTypeEnum.Error, fullPath, relativePath, null, ex.Message);
      }

      return results;
    }

    /// <summary>
    /// Returns one LayerInfo per active project in a 3DML database, with an ID that carries the
    /// file path and project id.
    /// </summary>
    public static List<LayerInfo> Get3dmlLayers(string fullPath, string relativePath, CatalogDataSource catalogDataSource, OutputMessageManager outputMessageManager)
    {
      List<LayerInfo> results = new List<LayerInfo>();
      try
      {
        Adapter3DML dbAdapter = new Adapter3DML(Adapter3DML.BuildDbDriver(fullPath));
        var projs = dbAdapter.GetProject3dmlList();
        foreach (var proj in projs)
        {
          if ((int)proj.State == ProjectStateActive)
          {
            // Example: path "C:\d\city.3dml", project 7 named "Town" give ID
            // "Path=C:\d\city.3dml;3DMLProjectId=7" and Name
            // "Town;Path=C:\d\city.3dml;3DMLProjectId=7"; the invariant culture keeps the id's
            // digits independent of locale.
            var id = "Path=" + fullPath + ";3DMLProjectId=" + proj.Id.ToString(CultureInfo.InvariantCulture);
            var name = proj.Name + ";" + id;
            results.Add(new LayerInfo { ID = id, Name = name, FullPath = fullPath, RefreshAdapterIfExists = true });
          }
        }
      }
      catch (Exception ex)
      {
        Logger.Error(Localization.L._("Scanner_FailedToScan3DML", fullPath, ex, catalogDataSource?.Site?.Name));
        if (outputMessageManager != null)
          outputMessageManager.Add(fullPath, OutputMessageTypeEnum.Error, fullPath, relativePath, null, ex.Message);
        return new List<LayerInfo>();
      }

      return results;
    }

    /// <summary>
    /// this function can Extract relative path from absolute path
    /// </summary>
    private string GetRelativePath(string path, string basePath)
    {
      if (basePath == null)
      {
        basePath = "";
      }
      // Every occurrence of basePath is removed, case-sensitively, and leading/trailing slashes of
      // either kind are trimmed, e.g. "C:\data\roads\a.shp" with base "C:\data" gives
      // "roads\a.shp".
      return path.Replace(basePath, "").Trim(new char[] { '\\', '/' });
    }

    /// <summary>
    /// Scan the layer information and return a <see cref="SpatialItem"/>.
    /// </summary>
    /// <param name="relative">Relative name of the layer.</param>
    /// <param name="importParameters">scan parameter.</param>
    /// <param name="outputMessageManager">Output message manager.</param>
    /// <returns>SpatialItem found.
    /// </returns>
    private SpatialItem ScanLayerInfo(string relative, CatalogImportParameters importParameters, OutputMessageManager outputMessageManager, SourceAdapterDefinition adapterDefinition)
    {
      // Rebuilds the absolute path from the data source root, so relative must be relative to
      // ConnPath.
      string fullPath = Path.Combine(importParameters.DataSource.ConnPath, relative);
      try
      {
        // The second Open argument is true only when this object is an SGUploadAdapter; the
        // adapter is disposed as soon as the item is built.
        using (var adapter = adapterDefinition.Open(fullPath, this is SGUploadAdapter))
        {
          return BuildSpatialItem(relative, importParameters, fullPath, adapter);
        }
      }
      catch (Exception ex)
      {
        Logger.Error(Localization.L._("Scanner_FailedToScanFile", fullPath, ex, importParameters?.DataSource?.Site?.Name));
        if (outputMessageManager != null)
          outputMessageManager.Add(importParameters.DataSource.ConnectionStringForDisplay + " " + relative, OutputMessageTypeEnum.Error, fullPath, relative, null, ex.Message);
        return null;
      }
    }

    /// <summary>
    /// build a Catalog item by using the Data Adapter info
    /// </summary>
    private SpatialItem BuildSpatialItem(string fullPath, string relative, SFSDataAdapter adapter, LayerInfo info, CatalogImportParameters importParameters, OutputMessageManager outputMessageManager, string layerName = null)
    {
      try
      {
        // Opens the caller's adapter for this layer; closing it is left to the caller.
        adapter.OpenConnection(info);

        SpatialItem item = new SpatialItem();
        item.dataSource = importParameters.DataSource;
        // Timestamps and size come from the container file, so every layer of one package or 3DML
        // file gets the same values.
        FileInfo fileInfo = new FileInfo(fullPath);
        item.SourceCreatedAt = fileInfo.CreationTimeUtc;
        item.SourceModifiedAt = fileInfo.LastWriteTimeUtc;
        item.Name = layerName ?? fileInfo.Name;
        item.Description = layerName ?? relative;
        item.LayerName = layerName;
        item.RelativePath = relative;
        item.FileSize = fileInfo.Length;
        item.Type = SGLayerToCatalog.GetGeometryType(adapter.GetLayerType());
        // Layers with an unsupported geometry type are dropped silently, with no output message.
        if (item.Type == SpatialItemType.Unsupported)
          return null;
        item.SourceGeoInformation = new GeographicalInformation();

        LayerBlock sgBB = adapter.GetBoundingBox();
        List<string> srsList = adapter.GetSupportedSRSList(null);

        string prj_sours_wkt = adapter.GetWellKnowText();
        // When the adapter has no usable WKT ("-1" or empty), an EPSG code is looked for: the
        // first SRS entry such as "EPSG:32633" matches case-insensitively and gives 32633.
        if (string.IsNullOrEmpty(prj_sours_wkt) || prj_sours_wkt == "-1")
        {
          int epsg = 0;
          if (srsList != null && srsList.Count > 0 && srsList[0] != null)
          {
            Match match = Regex.Match(srsList[0], @"\s*epsg:(\d+)\s*", RegexOptions.IgnoreCase);
            if (match.Success)
            {
              epsg = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            }
          }

          // With no code found, a lat/lon bounding box of non-zero width or height is assumed to
          // be EPSG 4326.
          if (epsg == 0 && sgBB.IsLatLon)
          {
            if (sgBB.Height != 0 || sgBB.Width != 0)
              epsg = 4326;
          }

          prj_sours_wkt = CatalogAPI.GetWktFromEPSG(epsg);
        }
        // "-1" is the marker for an unknown projection, the same value tested above and used by
        // the other BuildSpatialItem overload.
        if (string.IsNullOrEmpty(prj_sours_wkt))
        {
          prj_sours_wkt = "-1";         
        }

        // An all-zero bounding box is reported as a BBox message, but the item is still built and
        // returned.
        if (sgBB.x1 == 0 && sgBB.y1 == 0 && sgBB.x2 == 0 && sgBB.y2 == 0 && outputMessageManager != null)  // bounding box is 0
        {
          outputMessageManager.Add(importParameters.DataSource.ConnectionStringForDisplay + " " + layerName, OutputMessageTypeEnum.Error, importParameters.DataSource.ConnectionStringForDisplay, relative, layerName, null, MessageTypeEnum.BBox);
        }
        var p_sours_full = SpatialReference.BuildSpatialReference(adapter.GetWKTFull(), false, true);

        Region layerBoundingBox = new Region(sgBB.x1, sgBB.y1, sgBB.x2, sgBB.y2);
        item.SourceGeoInformation.BoundingBox = layerBoundingBox ?? new Region(0, 0, 0, 0);
        item.SourceGeoInformation.ProjectionSource = SpatialReference.BuildSpatialReference(prj_sours_wkt, true, false);
        item.SourceGeoInformation.ProjectionWKTFull = p_sours_full;

        item.SetSupportedSRS();

        var spatWGS84 = SpatialReference.WGS84;

        long xRes = 0, yRes = 0;
        item.LatLonGeoInformation = new GeographicalInformation();
        // The source box is reprojected into WGS84 for the lat/lon information; the resolution
        // outputs are not used here.
        item.LatLonGeoInformation.BoundingBox = item.SourceGeoInformation.ProjectionSource.ReprojectTo(spatWGS84, item.SourceGeoInformation.BoundingBox, ref xRes, ref yRes);
        item.LatLonGeoInformation.ProjectionSource = spatWGS84;

        item.FeatureCount = adapter.GetFeatureCount();
        item.DataAdapterAttributes = adapter.GetAttributes();

        if (item.DataAdapterAttributes != null)
        {
          // Duplicate attribute names, e.g. two fields called "NAME", make the layer fail with an
          // exception that the catch below turns into a null item.
          if (item.DataAdapterAttributes.Select(x => x.Name).Distinct().Count() != item.DataAdapterAttributes.Count)
            throw new Exception(Localization.L._("Streaming_LayerNotHaveEncoding"));
        }

        item.DataAdapterLayerType = adapter.GetLayerType();
        item.DataAdapterSRSList = srsList;
        item.DataAdapterProperties = adapter.GetLayerProperties();
        item.DataAdapterType = adapter.GetType().Name;
        item.DataAdapterDescription = adapter.GetSourceDescription();
        item.DataAdapterCacheVersion = adapter.GetCacheVersion();
        item.DataAdapterHasZValue = false;

        return item;
      }
      catch (Exception ex)
      {
        // Any failure while building is logged with the layer ID and reported, and null is
        // returned so the caller skips the layer.
        Logger.Error(string.Format(Localization.L._("Scanner_FailedToScan"), importParameters.DataSource.ConnectionStringForDisplay, info.ID), ex, importParameters.DataSource.Site?.Name);
        if (outputMessageManager != null)
          outputMessageManager.Add(importParameters.DataSource.ConnectionStringForDisplay + " " + relative, OutputMessageTypeEnum.Error, fullPath, relative, layerName, ex.Message);
        return null;
      }
    }

    /// <summary>
    /// Builds an item from an opened SourceAdapter; raster types take their adapter fields from a
    /// WMS-files-based SFS adapter, other types get fixed defaults.
    /// </summary>
    private SpatialItem BuildSpatialItem(string relative, CatalogImportParameters importParameters, string fullPath, SourceAdapter adp, string layerName = null)
    {
      SpatialItem item = new SpatialItem();
      item.dataSource = importParameters.DataSource;
      item.SourceCreatedAt = File.GetCreationTimeUtc(fullPath);
      item.SourceModifiedAt = File.GetLastWriteTimeUtc(fullPath);
      FileInfo fileInfo = new FileInfo(fullPath);
      item.Name = layerName ?? fileInfo.Name;
      item.Description = layerName ?? relative;
      item.LayerName = layerName;
      item.RelativePath = relative;
      item.FileSize = fileInfo.Length;
      item.Type = adp.Type;

      // Raster means every flag of the adapter type lies within Raster, the same subset test used
      // throughout this class.
      bool isRasterFile = (adp.Type & SpatialItemType.Raster) == adp.Type;

      // Retrieve DataAdapterAttributes from sgLayer
      SFSDataAdapterWMSFilesBased sgLayer = new SFSDataAdapterWMSFilesBased(item.dataSource.ConnPath);
      item.DataAdapterAttributes = isRasterFile ? sgLayer.GetAttributes() : new List<LayerAttribute>();
      item.DataAdapterLayerType = isRasterFile ? sgLayer.GetLayerType() : LayerType.Unknown;

      // Retrieve DataAdapterSRSList from sgLayer
      if (isRasterFile)
      {
        item.DataAdapterSRSList = sgLayer.GetSupportedSRSList(adp.ProjectionWellKnownText);
      }
      else
      {
        // Non-raster items get a one-entry SRS list holding the authority name and code taken from
        // the adapter's WKT.
        var name = GdalLayer.GetProjecitonAuthorityNameAndCode(adp.ProjectionWellKnownText);
        item.DataAdapterSRSList = new List<string>() { name };
      }

      // Retrieve DataAdapterProperties from sgLayer
      item.DataAdapterProperties = isRasterFile ? sgLayer.GetLayerProperties() : new SerializableStringDictionary<object>() { { "ResX", 0.0 }, { "ResY", 0.0 } };

      // Retrieve DataAdapterDescription from sgLayer
      item.DataAdapterDescription = isRasterFile ? sgLayer.GetSourceDescription() : null;

      // Retrieve DataAdapterCacheVersion from sgLayer
      item.DataAdapterCacheVersion = isRasterFile ? sgLayer.GetCacheVersion() : -1;

      // Set DataAdapterHasZValue
      item.DataAdapterHasZValue = false;

      // For rasters, a sibling ".strmi" file is looked for case-insensitively, e.g. "C:\d\a.tif"
      // checks "C:\d\a.strmi", and the layer type set earlier is overridden.
      if ((item.Type & SpatialItemType.Raster) == item.Type)
      {
        // Update raster specific fields
        string imageFile = Path.ChangeExtension(fullPath, ".strmi");
        item.IsMissingStrmi = !Methods.FileExistsIgnoreCase(imageFile);
        item.DataAdapterLayerType = (LayerType)100;
      }
      else if (item.Type == SpatialItemType.Open3DML)
      {
        // Open3DML items take their info from the adapter, and an SLMC type of "gsplat" in any
        // case switches the item type to Mesh3DGS.
        item.DataAdapterLayerType = (LayerType)200;
        item.SLMCGetInfo = ((Catalog.Importer.OpenThreeDMLSourceAdapter)adp).GetInfo();
        if (((Catalog.Importer.OpenThreeDMLSourceAdapter)adp).SLMCType.ToLower() == "gsplat") item.Type = SpatialItemType.Mesh3DGS;
        item.IsO3DMLVirtualLayer = ((Catalog.Importer.OpenThreeDMLSourceAdapter)adp).IsVirtualLayer;
      }

      // Only feature items read through a GDAL adapter get a feature count; others keep the
      // default.
      if ((item.Type & SpatialItemType.Feature) == item.Type && adp is GDALSourceAdapter)
      {
        item.FeatureCount = ((GDALSourceAdapter)adp).GetFeatureCount();
      }

      // Set SourceGeoInformation
      var p_sours_full = SpatialReference.BuildSpatialReference(sgLayer.GetWKTFull() ?? adp?.ProjectionWellKnownText, false, true);
      var p_sours = SpatialReference.BuildSpatialReference(adp.ProjectionWellKnownText);
      // A projection that cannot be built is replaced by the "-1" unknown-projection reference, so
      // p_sours is non-null from here on.
      if(p_sours == null)
      {
        p_sours = SpatialReference.BuildSpatialReference("-1", true);
      }
      item.SourceGeoInformation = new GeographicalInformation(
          adp.Width,
          adp.Height,
          adp.UppX,
          adp.UppY,
          adp.BoundingBox,
          p_sours,
          p_sours_full
      );

      // Set LatLonGeoInformation
      var spatWGS84 = SpatialReference.WGS84;
      // With an unknown projection the lat/lon extent is set to the whole world, -180..180 by
      // 90..-90, rather than reprojecting.
      if(p_sours.WellKnownText == "-1")
      {
        // This is a patch for arcgis which returns CRS0, and we can't determine the coordinate space.
        Region bboxWGS84_latlon = new Region(-180, 90, 180, -90);
        item.LatLonGeoInformation = new GeographicalInformation(40000000, 20000000, bboxWGS84_latlon.TopLeftX, bboxWGS84_latlon.TopLeftY, bboxWGS84_latlon, spatWGS84, null);
      }
      else
      {
        long xRes = 0, yRes = 0;
        // Open3DML and Mesh3DGS items (including ones just switched to Mesh3DGS) use their SLMC
        // lat/lon box when present and reproject only otherwise.
        var latLonBox = item.Type == SpatialItemType.Open3DML || item.Type == SpatialItemType.Mesh3DGS ?
                      item.SLMCLatLonBoundingBox ??
                      p_sours.ReprojectTo(spatWGS84, item.SourceGeoInformation.BoundingBox, ref xRes, ref yRes) :
                      p_sours.ReprojectTo(spatWGS84, item.SourceGeoInformation.BoundingBox, ref xRes, ref yRes);
        // A failed reprojection gives an empty region instead of a null box.
        if (latLonBox == null)
        {
          latLonBox = new Region();
        }
        item.LatLonGeoInformation = new GeographicalInformation(xRes, yRes, latLonBox.TopLeftX, latLonBox.TopLeftY, latLonBox, spatWGS84, null);

      }
      item.SetSupportedSRS();
      return item;
    }

    /// <summary>
    /// Fetch the adapters of the type and Get adapter of the file
    /// </summary>
    /// <param name="sourceAdapters">Source Adapter</param>
    /// <param name="type">Spatial Item 3d Type</param>
    /// <param name="fullPath">File Path</param>
    private SourceAdapterDefinition GetSourceAdapter(List<SourceAdapterDefinition> sourceAdapters, SpatialItemType? type, string fullPath)
    {
      // The FileType filter keeps only adapters whose flags fall within Feature, Imagery or
      // Elevation; any other requested type, or null, leaves the list unfiltered.
      var adap = sourceAdapters.AsEnumerable();
      if (type != null)
      {
        if (type == SpatialItemType.Feature) adap = adap.Where(x => (x.Type & SpatialItemType.Feature) == x.Type);
        if (type == SpatialItemType.Imagery) adap = adap.Where(x => (x.Type & SpatialItemType.Imagery) == x.Type);
        if (type == SpatialItemType.Elevation) adap = adap.Where(x => (x.Type & SpatialItemType.Elevation) == x.Type);
      }

      // Returns null when no adapter suits the file, otherwise the first suitable one from the
      // overload below.
      if (SourceAdapterDefinitionsManager.FindSuitableAdapters(adap, fullPath).Count == 0)
      {
        return null;
      }
      else
      {
        return GetSourceAdapter(adap, fullPath);
      }
    }

    /// <summary>
    /// Get adapter of the file
    /// </summary>
    private SourceAdapterDefinition GetSourceAdapter(IEnumerable<SourceAdapterDefinition> adapters, string @file)
    {
      List<SourceAdapterDefinition> suitableAdapters = SourceAdapterDefinitionsManager.FindSuitableAdapters(adapters, @file);
      if (suitableAdapters.Count == 0)
        return null;

      // The first suitable definition wins, so the order of the definitions decides priority when
      // several fit.
      SourceAdapterDefinition adapterDefinition = suitableAdapters[0];
      return adapterDefinition;
    }

    /// <summary>
    /// Check the connection is valid or not
    /// </summary>
    public bool CheckConnection(CatalogImportParameters importParameters)
    {
      // A missing data source or empty path is invalid; otherwise the path must be an existing
      // directory.
      if (importParameters.DataSource == null || string.IsNullOrEmpty(importParameters.DataSource.ConnPath))
      {
        return false;
      }

      return Directory.Exists(importParameters.DataSource.ConnPath);
    }


    /// <summary>
    /// Get Index for a specific spatial item
    /// </summary>
    public static void RebuildIndexForShapeFile(SpatialItem item = null, SFSDataAdapterShapeFolder dataAdapter = null)
    {
      // With an adapter supplied, only RebuildIndex is called on it and its connection stays the
      // caller's to manage.
      if (dataAdapter == null)
      {
        // Without an adapter an item is required, and an item with no full path is left alone.
        if (item == null)
          throw new Exception(Localization.L._("Scanner_FailedToBuildDataAdapter"));
        var fullPath = item.GetFullPath();

        if (string.IsNullOrEmpty(fullPath))
        {
          return;
        }
        // A temporary shape-folder adapter is opened for the item's layer, built from its relative
        // path and file name, and is always closed afterwards, even when the rebuild throws.
        dataAdapter = new SFSDataAdapterShapeFolder(item.dataSource.ConnPath);
        try
        {
          string fileName = Path.GetFileNameWithoutExtension(fullPath);
          LayerInfo info = new LayerInfo(item.RelativePath, fileName);
          dataAdapter.OpenConnection(info);
          dataAdapter.RebuildIndex();
        }
        finally
        {
          dataAdapter.CloseConnection();
        }
        return;
      }
      dataAdapter.RebuildIndex();
    }

    /// <summary>
    /// Update item with data from its data adapter.
    /// </summary>
    /// <param name="spatialItem">The item to change</param>
    public bool UpdateFromDataAdapter(SpatialItem spatialItem)
    {
      // Returns false for a null item or any error, and true both after a refresh and when there
      // is nothing to refresh.
      if (spatialItem == null)
        return false;

      SFSDataAdapter sfsDataAdapter = null;
      LayerInfo info = null;
      string wkt = null;

      try
      {
        var fullPath = spatialItem.GetFullPath();
        // An item with no full path counts as success with no changes.
        if (string.IsNullOrEmpty(fullPath))
        {
          return true;
        }

        var dataSource = spatialItem.dataSource;
        bool isPackage = Path.GetExtension(fullPath).ToLower() == ".gpkg" || Path.GetExtension(fullPath).ToLower() == ".sqlite";

        // The branches mirror ScanLayers so the refreshed item uses the same kind of SFS adapter
        // and layer info it was scanned with.
        if (isPackage)
        {
          sfsDataAdapter = new SFSDataAdapterShapeFolder(dataSource.ConnPath);
          info = new LayerInfo { ID = spatialItem.LayerName, Name = spatialItem.LayerName, FullPath = fullPath };
        }
        else if ((spatialItem.Type & SpatialItemType.Mesh) == spatialItem.Type && spatialItem.Type != SpatialItemType.Open3DML && spatialItem.Type != SpatialItemType.Mesh3DGS)
        {
          sfsDataAdapter = new SFSDataAdapter3DMLFolder(dataSource.ConnPath);
          var dbAdapter = new Adapter3DML(Adapter3DML.BuildDbDriver(fullPath));
          var projs = dbAdapter.GetProject3dmlList();
          // With several active projects the last one found becomes the layer info; with none,
          // info stays null.
          foreach (var proj in projs)
          {
            if ((int)proj.State == ProjectStateActive)
            {
              var id = "Path=" + fullPath + ";3DMLProjectId=" + proj.Id.ToString(CultureInfo.InvariantCulture);
              var name = proj.Name + ";" + id;
              info = new LayerInfo { ID = id, Name = name, FullPath = fullPath };
            }
          }
        }
        else if ((spatialItem.Type & SpatialItemType.Feature) == spatialItem.Type)
        {
          sfsDataAdapter = new SFSDataAdapterShapeFolder(dataSource.ConnPath);
          string fileName = Path.GetFileNameWithoutExtension(fullPath);
          string id = spatialItem.RelativePath;
          info = new LayerInfo { ID = id, Name = fileName };
        }
        else if ((spatialItem.Type & SpatialItemType.Raster) == spatialItem.Type || spatialItem.Type == SpatialItemType.PointCloud || spatialItem.Type == SpatialItemType.TerraBuilderProject)
        {
          // For raster-like items a source adapter is opened only to read the projection WKT, then
          // closed before the WMS-files-based adapter is used.
          var adapters = CatalogAPI.GetAdapters(new[] { SpatialItemType.Imagery, SpatialItemType.Elevation, SpatialItemType.Mesh3DML, SpatialItemType.Raster, SpatialItemType.PointCloud, SpatialItemType.TerraBuilderProject });
          using (var sph = GetSourceAdapter(adapters, fullPath).Open(fullPath, false))
          {
            wkt = sph.ProjectionWellKnownText;
          }
          sfsDataAdapter = new SFSDataAdapterWMSFilesBased(dataSource.ConnPath);
        }

        // Types that matched no branch leave the adapter null, so the item keeps its existing
        // adapter fields and true is returned.
        if (sfsDataAdapter != null)
        {
          sfsDataAdapter.OpenConnection(info);

          spatialItem.DataAdapterAttributes = sfsDataAdapter.GetAttributes();

          spatialItem.DataAdapterLayerType = sfsDataAdapter.GetLayerType();

          // wkt is set only in the raster branch; every other branch passes null.
          spatialItem.DataAdapterSRSList = sfsDataAdapter.GetSupportedSRSList(wkt);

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
        // Errors are logged with the item's catalog description and end in false.
        Logger.Error(Localization.L._("Scanner_FailedToUpdateLayer", spatialItem.CatalogIDDescription, ex, spatialItem?.ItemUser?.Site?.Name));
      }
      finally
      {
        // Whatever adapter was created is closed on every exit path, including the early returns.
        if (sfsDataAdapter != null)
        {
          sfsDataAdapter.CloseConnection();
        }
      }
      return false;
    }

    /// <summary>
    /// Projects count as active only when their state, cast to int, equals this value.
    /// </summary>
    private const int ProjectStateActive = 65535;

    /// <summary>
    /// Entries are lowercase with a leading dot, matching the lowercased Path.GetExtension result
    /// they are compared against.
    /// </summary>
    private HashSet<string> m_IgnoreFileTypes = new HashSet<string>() { ".3dmp" };

  }
}
