/*
 * Runs one-time database migrations and startup setup for the catalog, and supplies static helpers
 * for projections, host identity and change detection. Each migration reads rows through a
 * short-lived NHibernate stateless session, changes the detached objects in memory, and writes
 * them back through _CatalogDB.UpdateItems or UpdateLayers. The two Open3DML migrations record a
 * global setting once they finish, so a later start skips them. The folder and data-source setup
 * resolves its paths through GetUNCBaseFolder. The projection helpers chain together: IsWktValid
 * tries GetWktFromEPSG first, which uses GetEPSGFromString and then ProjectionWrapper.
 */
using System;
using System.Collections.Generic;
using LanriDor;
using LanriDor.SFSDataAdapters;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using NHibernate;
using System.Linq;
using NHibernate.Criterion;
using Newtonsoft.Json;
using System.Threading;
using System.Text.RegularExpressions;
using Catalog.Importer;
using UIBase;
using Catalog.TBImports;

namespace Catalog.Model
{
/// <summary>
/// Main class to query the Catalog database
/// </summary>
public partial class CatalogAPI
{
/// <summary>
/// Fix lat lon values of Open3ML layers
/// </summary>
public void FixOpen3DMLLatLonValues(string baseFolder = null)
{
    // Refreshes each Open3DML layer's header from its file and copies the header's lat/lon box
    // into LatLonGeoInformation. The work runs once per database, guarded by a global setting. The
    // baseFolder parameter is not read.
    Logger.Debug("Init: FixOpen3DMLLatLonValues(...)");
    try
    {
        // The flag is cast straight to bool. A value of another type throws here, and the outer
        // catch wraps it.
        string settingKey = "Open3DMLLatLonValuesInitialized";
        Settings settings = this.GetGlobalSetting(settingKey);
        if (settings != null && (bool)settings.Value)
        {
            return; //already initialized
        }

        Console.WriteLine(Localization.L._("CatalogAPI_FixOpen3DMLLatLonValues"));
        Logger.Info(Localization.L._("CatalogAPI_FixOpen3DMLLatLonValues"));
        List<SpatialItem> o3mlItems = new List<SpatialItem>();
        // The stateless session is disposed before any file is opened, so the loaded items are
        // detached and are saved later through UpdateItems.
        using (var tx  = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
        {        
            o3mlItems = new List<SpatialItem>(DetachedCriteria.For<SpatialItem>().Add(Restrictions.Eq("Type", SpatialItemType.Open3DML)).GetExecutableCriteria(tx).List<SpatialItem>());            
        }                
                
        List<SpatialItem> itemsToUpdate = new List<SpatialItem>();

        foreach (SpatialItem si in o3mlItems)
        {
            try
            {
                using (OpenThreeDMLSourceAdapter o3dml = new OpenThreeDMLSourceAdapter() )
                {                        
                    // Each layer gets its own adapter, which is disposed before the next one is
                    // opened, so only one file is open at a time.
                    o3dml.Open(si.GetFullPath(),false);
                    si.SLMCGetInfo = o3dml.GetInfo(); //SLMCHeader update
                }
                
                // This copy must come after SLMCGetInfo is replaced, so it reads
                // SLMCLatLonBoundingBox as derived from the freshly read header.
                si.LatLonGeoInformation.BoundingBox = si.SLMCLatLonBoundingBox;
                itemsToUpdate.Add(si);
            }
            catch (Exception ex2)
            {
                Logger.Error(string.Format(Localization.L._("CatalogAPI_FailedToUpdateOpen3DMLLatLonValuesToLayer"), si.CatalogIDDescription), ex2);
            }
        }

        if (itemsToUpdate.Count > 0)
        {
            _CatalogDB.UpdateItems(itemsToUpdate);
        }

        // A missing setting row is inserted and an existing false one is updated, so only one
        // global row holds this key.
        if (settings == null)
        {
            settings = new Settings { Site = null, IsGlobalSetting = true, Key = settingKey, Value = true};
            AddSettings(new List<Settings> { settings });
        }
        else
        {
            settings.Value = true;
            UpdateSettings(new List<Settings> { settings });
        }

    }
    catch (Exception ex)
    {
        // Any failure outside the per-layer loop, including the setting write, is logged and
        // rethrown with the localized message, and the flag stays unset.
        var msg = Localization.L._("CatalogAPI_FailedToUpdateOpen3DMLLatLonValues");
        Logger.Error(msg, ex);
        throw new Exception(msg, ex);
    }
}

/// <summary>
/// Add indication for "Virtual Layers" to Open3ML layers - only runs once
/// </summary>
public void AddOpen3DMLVirtualLayerIndication(string baseFolder = null)
{
    // Uses the same once-only pattern as FixOpen3DMLLatLonValues, with its own setting key. It
    // records whether each Open3DML layer is a virtual layer, as the adapter reports it.
    Logger.Debug("Init: AddOpen3DMLVirtualLayerIndication(...)");
    try
    {
        string settingKey = "Open3DMLVirtualLayerIndicationInitialized";
        Settings settings = this.GetGlobalSetting(settingKey);
        if (settings != null && (bool)settings.Value)
        {
            return; //already initialized
        }

        Console.WriteLine(Localization.L._("CatalogAPI_AddOpen3DMLVirtualLayerIndication"));
        Logger.Info(Localization.L._("CatalogAPI_AddOpen3DMLVirtualLayerIndication"));
        List<SpatialItem> o3mlItems = new List<SpatialItem>();
        using (var tx  = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession() )
        {        
            o3mlItems = new List<SpatialItem>(DetachedCriteria.For<SpatialItem>().Add(Restrictions.Eq("Type", SpatialItemType.Open3DML)).GetExecutableCriteria(tx).List<SpatialItem>());            
        }                
            
        List<SpatialItem> itemsToUpdate = new List<SpatialItem>();

        foreach (SpatialItem si in o3mlItems)
        {
            try
            {
                using (OpenThreeDMLSourceAdapter o3dml = new OpenThreeDMLSourceAdapter() )
                {                        
                    o3dml.Open(si.GetFullPath(),false);
                    si.SLMCGetInfo = o3dml.GetInfo(); //SLMCHeader update
                    // IsVirtualLayer is read while the adapter is still open, before Dispose at
                    // the end of the using block.
                    si.IsO3DMLVirtualLayer = o3dml.IsVirtualLayer;
                }

                itemsToUpdate.Add(si);
            }
            catch (Exception ex2)
            {
                Logger.Error( string.Format(Localization.L._("CatalogAPI_FailedToUpdateOpen3DMLVirtualLayerIndicationToLayer"), si.CatalogIDDescription), ex2);                
            }
        }

        if (itemsToUpdate.Count > 0)
        {
            _CatalogDB.UpdateItems(itemsToUpdate);
        }

        // From here on this start-up step is skipped, even if some layers failed above.
        if (settings == null)
        {
            settings = new Settings { Site = null, IsGlobalSetting = true, Key = settingKey, Value = true};
            AddSettings(new List<Settings> { settings });
        }
        else
        {
            settings.Value = true;
            UpdateSettings(new List<Settings> { settings });
        }

    }
    catch (Exception ex)
    {
        var msg = Localization.L._("CatalogAPI_FailedToUpdateOpen3DMLVirtualLayerIndication");
        Logger.Error(msg, ex);
        throw new Exception(msg, ex);
    }
}

/// <summary>
/// Initialize Lat/Lon WKT field in datatabase
/// </summary>
private static void InitSRLatLonField()
{
    // Loads every spatial reference whose IsLatLonInternal is still null and lets SetLatLon fill
    // it. The method has no flag, so running it again only touches rows that are still null.
    List<SpatialReference> srList = new List<SpatialReference>();        
    using (var tx  = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession() )
    {
        srList = new List<SpatialReference>(DetachedCriteria.For<SpatialReference>().Add(Restrictions.IsNull("IsLatLonInternal")).GetExecutableCriteria(tx).List<SpatialReference>());
    }            

    // One wrapper serves the whole loop, so it is not created once per reference.
    var projectionWrapper = new TBImports.ProjectionWrapper();
    foreach (SpatialReference sr in srList)
    {
        try
        {
            sr.SetLatLon(projectionWrapper);
        }
        catch (Exception ex)
        {
            Logger.Error(string.Format(Localization.L._("InitDBImprovements_FailedToScanLatLon"), sr.Id), ex);
        }
    }

    // All loaded references are written back, including those whose SetLatLon threw and were only
    // logged.
    if (srList.Count > 0)
    {
        _CatalogDB.UpdateItems(srList);
    }
}

/// <summary>
/// Initialize supported SRS field in datatabase
/// </summary>
private static void InitSupportedSRSField()
{
    // Recomputes the supported-SRS data for every spatial item. The query has no restriction, so
    // each run loads and rewrites the whole table.
    List<SpatialItem> siList = new List<SpatialItem>();        
    using (var tx  = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession() )
    {
        siList = new List<SpatialItem>(DetachedCriteria.For<SpatialItem>().GetExecutableCriteria(tx).List<SpatialItem>());
    }            

    foreach (SpatialItem si in siList)
    {
        try
        {
            si.SetSupportedSRS();
        }
        catch (Exception ex)
        {
            Logger.Error(string.Format(Localization.L._("InitDBImprovements_FailedToScanLatLon"), si.Id), ex);
        }
    }

    if (siList.Count > 0)
    {
        // Items whose SetSupportedSRS failed are saved as well, with whatever state they were left
        // in.
        _CatalogDB.UpdateItems(siList);
    }
}

/// <summary>
/// Init shared configurations folder
/// </summary>
public void InitSharedConfigurationsFolder(string baseFolder = null)
{
    // A non-null baseFolder must already exist. A null one lets GetUNCBaseFolder fall back to the
    // SharedDataPath setting. Only the SharedConfigurations subfolder is created.
    Logger.Debug("Init: InitInitSharedConfigurationsFolder(...)");
    if (baseFolder != null)
    {                
        if (!System.IO.Directory.Exists(baseFolder))
        {                
            throw new Exception($"Failed to add default SharedConfigurations folder, requested base folder: {baseFolder}");
        }                
    }

    string cfgFolder = "";
    try
    {
        cfgFolder = GetUNCBaseFolder(baseFolder, "SharedConfigurations");
        // CreateDirectory does nothing when the folder exists, so calling this on every start is
        // harmless.
        System.IO.Directory.CreateDirectory(cfgFolder);
    }
    catch (Exception ex)
    {                
        string msg = $"Failed to add default SharedConfigurations folder, creating folder: {cfgFolder ?? "-"}";
        Logger.Error(msg, ex);
        throw new Exception(msg, ex);
    }
}

/// <summary>
/// Init shared projections folder
/// </summary>
public void InitSharedProjDataFolder(string baseFolder = null)
{
    // Works like InitSharedConfigurationsFolder but for the SharedProjData subfolder, and uses its
    // own messages.
    Logger.Debug("Init: InitSharedProjDataFolder(...)");
    if (baseFolder != null)
    {                
        if (!System.IO.Directory.Exists(baseFolder))
        {
            throw new Exception($"Failed to add default sharedprojdata folder, requested base folder: {baseFolder}");
        }                
    }

    string projFolder = "";
    try
    {
        projFolder = GetUNCBaseFolder(baseFolder, "SharedProjData");
        System.IO.Directory.CreateDirectory(projFolder);
    }
    catch (Exception ex)
    {                
        string msg = $"Failed to add default sharedprojdata folder, creating folder: {projFolder ?? "-"}";
        Logger.Error(msg, ex);
        throw new Exception(msg, ex);
    }
}

/// <summary>
/// Init data source for file upload
/// </summary>
public void InitDefaultDataSource(string baseFolder = null)
{
    // Makes sure the default site has an SG_Upload data source, creating one under the uploads
    // folder if none exists. Then it attaches that source to every group of the site that has
    // none.
    Logger.Debug("Init: InitDefaultDataSource(...)");
    if (baseFolder != null && !System.IO.Directory.Exists(baseFolder))
    {
        throw new Exception(string.Format(Localization.L._("Catalog_InitDefaultDataSource_GeneralFailure"), baseFolder ?? "-"));
    }

    string dir = null;
    try
    {
        CatalogDataSource dataSource = null;
        // GetDefaultSite is called here and again below when a new source is built. Both calls
        // must return the same site for the later group lookup to match.
        List<CatalogDataSource> dataSources = GetDataSources(site: GetDefaultSite(), type: CatalogDataSourceType.SG_Upload);
        if (dataSources.Count == 0)
        {
            // dir is set only on this branch, so the error messages below fall back to baseFolder
            // or "-" when an existing source was reused.
            dir = GetUNCBaseFolder(baseFolder, "uploads");
            
            dataSource = new CatalogDataSource();
            dataSource.Site = GetDefaultSite();
            dataSource.Name = "DefaultUploadDataSource";
            dataSource.DataSourceType = CatalogDataSourceType.SG_Upload;
            dataSource.ConnPath = dir;

            // The folder is created before the record is added, so a failure to create it leaves
            // no data source pointing at a missing path.
            System.IO.Directory.CreateDirectory(dir);
            AddDataSource(new List<CatalogDataSource>() { dataSource });
        }
        else
        {
            //take first existing data source with the least id
            dataSource = dataSources.OrderBy(x => x.Id).ToArray()[0];
        }

        //update groups with null datasource
        List<CatalogGroup> groups = GetGroups(dataSource.Site);
        // Only groups whose _DataSource is null are changed. Groups already tied to another source
        // keep it.
        List<CatalogGroup> groupsToUpdate = new List<CatalogGroup>();
        foreach (CatalogGroup group in groups)
        {
            if (group._DataSource == null)
            {
                group._DataSource = dataSource;
                groupsToUpdate.Add(group);
            }
        }

        //update groups to have the datasource
        if (groupsToUpdate.Count > 0)
        {
            // Goes through the shared Instance, not this object, to save the groups.
            Instance.UpdateGroups(groupsToUpdate);
        }
    }
    catch (UnauthorizedAccessException ex)
    {
        // Access errors get their own localized message, naming the folder that was denied.
        string msg = string.Format(Localization.L._("Catalog_InitDefaultDataSource_Unauthorized"), dir ?? baseFolder ?? "-");
        Logger.Error(msg, ex);
        throw new Exception(msg, ex);
    }
    catch (Exception ex)
    {
        string msg = string.Format(Localization.L._("Catalog_InitDefaultDataSource_GeneralFailure"), dir ?? "-");
        Logger.Error(msg, ex);
        throw new Exception(msg, ex);
    }
}

/// <summary>
/// Builds baseFolder/folderName, using the SharedDataPath app setting when baseFolder is null. The
/// base is trimmed first. For example, base " /data/shared " with "uploads" gives
/// "/data/shared/uploads" on Linux. On other platforms the base is first converted by
/// UNCHelper.ConvertPathToUNC before the name is appended.
/// </summary>
public static string GetUNCBaseFolder(string baseFolder, string folderName)
{
    var defaultKey = baseFolder;
    if (defaultKey == null)
    {
        defaultKey = SGConfigurationManager.AppSettings["SharedDataPath"];
    }

    if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
    {
        return System.IO.Path.Combine(defaultKey.Trim(), folderName);
    }
    else
    {
        return System.IO.Path.Combine(UNCHelper.ConvertPathToUNC(defaultKey.Trim()), folderName);
    }
}

/// <summary>
/// DB migration: Adding missing strmi file flag (OSM raster is excluded).
/// </summary>
public void InitMissingStrmiFiles()
{
    // Sets IsMissingStrmi on every layer where it is still null, so later runs only visit new
    // rows. Failures are logged and not rethrown.
    Logger.Debug("Init: InitMissingStrmiFiles()");
    List<SpatialItem> itemsToUpdate = new List<SpatialItem>();
    // Tracks the layer being examined, so the log names where the scan stopped.
    string lastCheckedIdDesc = "NaN";
    try
    {
        List<SpatialItem> remainItems = new List<SpatialItem>();     

        using (var tx = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
        {        
            remainItems = new List<SpatialItem>(DetachedCriteria.For<SpatialItem>().Add(Restrictions.IsNull("IsMissingStrmi")).GetExecutableCriteria(tx).List<SpatialItem>());            
        }            

        foreach (var item in remainItems)
        {
            lastCheckedIdDesc = item.CatalogIDDescription;

            // A .strmi file is looked for only for layers with a path, not from an OSM source, and
            // whose type flags all lie within Raster. Every other layer is marked false.
            if (!string.IsNullOrEmpty(item.GetFullPath()) && item.dataSource.DataSourceType != CatalogDataSourceType.OSM && ((item.Type & SpatialItemType.Raster) == item.Type))
            {
                // The sidecar sits next to the layer with its extension replaced. For example
                // "/maps/a.tif" becomes "/maps/a.strmi", and the lookup ignores case.
                string path = System.IO.Path.ChangeExtension(item.GetFullPath(), ".strmi");                        
                item.IsMissingStrmi = ! Methods.FileExistsIgnoreCase(path);
            }
            else
            {
                item.IsMissingStrmi = false;
            }
            
            itemsToUpdate.Add(item);            
        }            
    }
    catch (Exception ex)
    {
        Logger.Error("Failed to check .strmi file is missing. Last layer checked: " + lastCheckedIdDesc + ".", ex);
    }

    // This is a separate try, so layers handled before a scan failure are still saved.
    try
    {
        if (itemsToUpdate.Count > 0)
        {
            this.UpdateLayers(itemsToUpdate, false);
        }
    }
    catch (Exception ex)
    {
        Logger.Error("Set Missing Strmi: Failed to update changes to database.", ex);
    }
}

/// <summary>
/// Check that path is directory
/// </summary>
/// <param name="path"></param>
/// <returns></returns>
public bool IsDirectory(string path)
{
    // Returns false both for a missing path and for a path that names a file.
    return System.IO.Directory.Exists(path);
}

/// <summary>
/// Return local IP, Name, and Desc
/// </summary>
/// <param name="hostIP"></param>
/// <param name="hostName"></param>
/// <param name="hostDesc"></param>
/// <param name="hostFullDesc"></param>
public static void FillHostDesc(ref string hostIP, ref string hostName, ref string hostDesc, ref string hostFullDesc)
{
    // All four outputs are cleared first, so nothing from the caller's values survives.
    hostIP          = null;
    hostName        = null;
    hostDesc        = null;
    hostFullDesc    = null;
    // Get IP
    try
    {
        // Takes the first IPv4 address on a non-loopback interface that is up, skipping
        // 169.254.x.x link-local addresses. Errors are swallowed, and the DNS fallback below is
        // used instead.
        var activeNetworkInterface = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                        nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses.Select(ua => ua.Address))
            .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                                !System.Net.IPAddress.IsLoopback(a) &&
                                !a.ToString().StartsWith("169.254.", StringComparison.Ordinal));

        if (activeNetworkInterface != null)
        {
            hostIP = activeNetworkInterface.ToString();
        }
    }
    catch
    {}

    // Resolves the machine's own host name through DNS and applies the same IPv4, loopback and
    // link-local filters.
    if (string.IsNullOrEmpty(hostIP)) // fallback approach
    {
        try
        {
            var localIP = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList
                .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                                    !System.Net.IPAddress.IsLoopback(a) &&
                                    !a.ToString().StartsWith("169.254.", StringComparison.Ordinal));
            
            if (localIP != null)
            {
                hostIP = localIP.ToString();
            }    
        }
        catch
        {}
    }

    // When both lookups fail, the outputs still get a usable value.
    if (string.IsNullOrEmpty(hostIP))
    {
        hostIP = "0.0.0.0";
    }

    // Get Name
    hostName = System.Net.Dns.GetHostName();
    
    // Get Desc
    hostDesc        = !string.IsNullOrEmpty(hostName) ? hostName : (hostIP ?? "0.0.0.0");
    hostFullDesc    = !string.IsNullOrEmpty(hostName) ? (hostName + "|" + hostIP) : (hostIP ?? "0.0.0.0");
}

/// <summary>
/// Returns status of the new item when comparing to existing item (if provided)
/// </summary>        
public static ItemStatus GetItemStatus(SpatialItem newItem, SpatialItem existingItem)
{
    // Returns New when there is no existing item. Otherwise it returns Update if the two items
    // differ and Exists if they match.
    ItemStatus status = ItemStatus.New;

    if (existingItem != null)
    {
        status = ItemStatus.Exists;
        
        // Feature layers, whose type flags all lie within Feature, are compared by base hash. A
        // stored hash is used, or CalcBaseHash supplies one when it is null.
        if ((existingItem.Type & SpatialItemType.Feature) == existingItem.Type)
        {
            //for feature layer base hash is relevant
            var existingHash    = existingItem.BaseHash ?? existingItem.CalcBaseHash();
            var newHash         = newItem.BaseHash;

            // A null new hash against a non-null existing hash counts as Update.
            if (existingHash != newHash)
            {
                status = ItemStatus.Update;
            }
        }
        else if (existingItem.GetFullPath() != null)
        {
            //for raster layer, file modified at or file size might be different indicating this is a different file
            if (existingItem.SourceModifiedAt != null)
            {
                if (newItem.SourceModifiedAt != null)
                {
                    // Both times are converted to UTC and compared as default-format strings, so
                    // differences finer than that format shows, such as milliseconds, are not
                    // seen.
                    if (newItem.SourceModifiedAt.Value.ToUniversalTime().ToString() != existingItem.SourceModifiedAt.Value.ToUniversalTime().ToString())
                    {
                        status = ItemStatus.Update;
                    }
                    else //SourceModifiedAt is same - now test file size
                    {
                        // Equal times with different sizes still mean a different file, for
                        // example 1000 bytes against 1024.
                        if (newItem.FileSize != existingItem.FileSize)
                        {
                            status = ItemStatus.Update;
                        }                        
                    }
                }
                else //without SourceModifiedAt
                {
                    status = ItemStatus.Update;
                }
            }
            else
            {
                // Without a stored time the match cannot be confirmed, so an Update is reported.
                // An existing item with no path never reaches this branch and stays Exists.
                status = ItemStatus.Update;//SourceModifiedAt IS NULL
            }
        }
    }
    return status;
}

/// <summary>
/// These are static delegate hooks. They stay null until some code assigns them.
/// </summary>
public static Func<string, string> Protect { get; set; }
public static Func<string, string> Unprotect { get; set; }

/// <summary>
/// invoke Action of tg.dll to get MPT info of TBP layer
/// </summary>                         
public static string GetMptInfo(string fullPath)
{
    // Any exception from GetMptInfoFunc reaches the caller, unlike RemoveLayer below.
    return GetMptInfoFunc(fullPath);
}

/// <summary>
/// invoke Action of tg.dll to LayerRemoved
/// </summary>                         
public static void RemoveLayer(string fullPath)
{
    // Failures are logged and swallowed, so removing a layer never throws to the caller.
    try
    {
        RemoveLayerAction(fullPath);
    }
    catch (System.Exception ex)
    {
        Logger.Error("Failed to remove layer using function LayerRemoved of tg.dll: " + fullPath, ex);
    }
}
/// <summary>
/// invoke Action of tg.dll to get info of TBP layer
/// </summary>                         
public static string GetTbpInfo(string fullPath)
{
    // Forwards to GetTbpInfoFunc and lets its exceptions reach the caller.
    return GetTbpInfoFunc(fullPath);
}

/// <summary>
/// Check if Update is required to calculate layers bouning box in Lat/Lon
/// </summary> 
public bool IsLayersLatLonUpdateRequired()
{
    Logger.Debug("Init: IsLayersLatLonUpdateRequired()");
    List<SpatialItem> remainItems = new List<SpatialItem>();

    //try to get Lat/Lon information from db           
    using (var tx = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
        {        
        // Returns true when any spatial item has no LatLonGeoInformation.ProjectionSource.
        // Matching rows are loaded in full only so they can be counted.
        remainItems = new List<SpatialItem>(DetachedCriteria.For<SpatialItem>().Add(Restrictions.IsNull("LatLonGeoInformation.ProjectionSource")).GetExecutableCriteria(tx).List<SpatialItem>());            
        }            

    return remainItems.Count > 0;
}

/// <summary>
/// Start Async task - update TileData info for TBP layers - this is non critical
/// </summary>        
public void UpdateTileDataForTBPsAsync()
{
    // Runs on a thread-pool thread and returns at once. The caller gets no signal when the update
    // finishes.
    System.Threading.ThreadPool.QueueUserWorkItem((a) =>
    {
        UpdateTileDataForTBPs();
    });
}

/// <summary>
/// Update TileData info for TBP layers - this is non critical
/// </summary>    
public void UpdateTileDataForTBPs()
{
    // Fills TileData for TerraBuilderProject layers that have none, using the same query as
    // IsTileDataForTBPsRequired.
    List<SpatialItem> remainItems = new List<SpatialItem>();

    using (var tx = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
    {        
        remainItems = new List<SpatialItem>(DetachedCriteria.For<SpatialItem>().Add(Restrictions.Eq("Type", SpatialItemType.TerraBuilderProject))
        .Add(Restrictions.IsNull("TileData"))
        .GetExecutableCriteria(tx).List<SpatialItem>());            
    }            

    List<SpatialItem> itemsToUpdate = new List<SpatialItem>(); 

    foreach (SpatialItem item in remainItems)
    {
        try
        {
            string tileData = GetMptInfo(item.GetFullPath());
            if (string.IsNullOrEmpty(tileData)) 
            {
                // An empty result is replaced by an empty MapInfo document, so TileData is no
                // longer null and the layer is not picked up again.
                tileData = "<?xml version='1.0' encoding='UTF - 16'?><MapInfo></MapInfo>";
            }
            item.TileData = tileData;
            itemsToUpdate.Add(item);
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to update tile data (GetMptInfo) for TBP layer " + item.CatalogIDDescription, ex);
        }
    }
            
    // Layers that failed are not in the list and keep a null TileData, so a later run tries them
    // again.
    UpdateLayers(itemsToUpdate, false);
}

/// <summary>
/// Check if Update is required to update TileData 
/// </summary> 
public bool IsTileDataForTBPsRequired()
{
    List<SpatialItem> remainItems = new List<SpatialItem>();    
    using (var tx = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
    {        
        remainItems = new List<SpatialItem>(DetachedCriteria.For<SpatialItem>().Add(Restrictions.Eq("Type", SpatialItemType.TerraBuilderProject))
        .Add(Restrictions.IsNull("TileData"))
        .GetExecutableCriteria(tx).List<SpatialItem>());            
    }

    return remainItems.Count > 0;
}

public static string GetWktFromEPSG(string text)
{
    // Null or empty input returns null before any parsing is attempted.
    if (string.IsNullOrEmpty(text))
    {
        return null;
    }

    int epsg = GetEPSGFromString(text.Trim());
    
    // Only positive codes are looked up. For example "EPSG:4326" looks up 4326, while "-5" and
    // "abc" return null.
    if (epsg > 0)
    {            
        string wkt = GetWktFromEPSG(epsg);
        if (wkt != null)
        {
            return wkt;
        }
    }

    return null;
}

public static int GetEPSGFromString(string strEPSG)
{
    // Accepts a bare integer or one after a case-insensitive "EPSG:" prefix. For example
    // "epsg:3857" gives 3857, and input that parses neither way gives 0.
    int epsg = -1;
    bool res = int.TryParse(strEPSG, out epsg);
    if (!res && strEPSG.StartsWith("EPSG:", StringComparison.InvariantCultureIgnoreCase))
        res = int.TryParse(strEPSG.Substring("EPSG:".Length), out epsg);

    if (res) return epsg;

    return 0;
}

/// <summary>
/// Validates various encoding of WKT
/// </summary>                                            
public static (bool, string) ValidateWkt(string wkt)
{
    // Returns true for any EPSG-style string without resolving it. Anything else is checked as
    // WKT, and its error text is discarded. The second value is non-empty only when an exception
    // was caught.
    try
    {
        bool res = false;
        if (  (CatalogAPI.IsEPSGString(wkt) ))
        {                
            res = true;
        }
        else
        {
            string error = "";
            res = CatalogAPI.IsWktValid(wkt, out error, noEPSG: false);
        }

        return (res,"");
    }
    catch (Exception ex)
    {
        // The message is returned as a small JSON object, with ex.Message inserted unescaped.
        return  (false,"{\"result\": \"failed\",\"msg\": \" Failed to validate Well Known Text: " + ex.Message + "\"}");
    }
}
/// <summary>
/// Returns the string from GdalLayer.GetProjecitonAuthorityNameAndCode unchanged.
/// </summary>
public static string GetEpsgFromWkt(string wkt)
{            
    return GdalLayer.GetProjecitonAuthorityNameAndCode(wkt);
}

/// <summary>
/// Get WKT from EPSG Code
/// </summary>
public static string GetWktFromEPSG(int epsg)
{
    // A new wrapper is created and disposed on each call.
    using (var projWrapper = new TBImports.ProjectionWrapper( ))
    {
        return projWrapper.GetWktFromEPSG(epsg);            
    }
}

/// <summary>
/// Input that resolves as an EPSG code counts as valid at once. With noEPSG true, it must parse as
/// WKT through ProjectionWrapper.IsValid, which fills errorMessage.
/// </summary>
public static bool IsWktValid(string wkt, out string errorMessage, bool noEPSG = false)
{
    errorMessage = "";

    if (!noEPSG)
    {
        // This calls the string overload, so a code such as "EPSG:4326" succeeds here without any
        // WKT parsing.
        string tmp = GetWktFromEPSG(wkt);
        if (!string.IsNullOrEmpty(tmp) )
        {
            return true;
        }
    }

    if (string.IsNullOrEmpty(wkt))
        return false;

    using (var projWrapper = new TBImports.ProjectionWrapper())
    {
        return projWrapper.IsValid(wkt, out errorMessage);
    }
}

/// <summary>
/// The comparison is left entirely to ProjectionWrapper.IsSame, and its error text is passed back.
/// </summary>
public static bool IsSameWkt(string wkt1, string wkt2, out string errorMessage)
{
    errorMessage = "";
    using (var prj = new TBImports.ProjectionWrapper())
    {
        return prj.IsSame(wkt1, wkt2, out errorMessage);
    }
}
public static bool IsEPSGString(string input)
{
    int outValue;
    // Null is treated as empty. The pattern needs "epsg", optional spaces, a colon and at least
    // one character, so "  EPSG : 4326" matches but "EPSG:" alone does not.
    bool isEPSG =  Regex.Match(input ?? "", @"^\s*epsg\s*:\s*(.+)", RegexOptions.IgnoreCase).Success;
    if (isEPSG)
    {
        return true;
    }
    else
    {
        // Otherwise the input must parse as an int under NumberStyles.Number with the invariant
        // culture. That also accepts a sign, surrounding spaces and thousands separators, such as
        // "4,326".
        return int.TryParse((input ?? "").Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out outValue);
    }                
}
public static string WktPretty(string inputWkt)
{
    try
    {
        // Parses through GDAL/OSR and exports the pretty form. Any failure returns the input
        // unchanged.
        var srs = new OSGeo.OSR.SpatialReference(inputWkt);;
        string inputWktPretty = "";
        srs.ExportToPrettyWkt(out inputWktPretty, 0);
        return inputWktPretty;
    }
    catch
    {
        return inputWkt;
    }
}

public static string WktDescription(string inputWkt)
{
    try
    {
        // Any failure gives an empty description instead of an exception.
        using (var prj = new ProjectionWrapper())
        {
                return prj.GetDescription(inputWkt);
        }
    }
    catch
    {
        return "";
    }       
}
public static string StripVerical(string wkt)
{
    try
    {
        // If the WKT cannot be parsed or stripped, the original text is returned unchanged.
        return new Projection(wkt).StripVertical();
    }
    catch
    {
        return wkt;
    }
}
}
}
