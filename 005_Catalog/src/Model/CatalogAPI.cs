/*
 * Acts as the process-wide catalog service, handing out one lazily built instance through
 * Instance. Building it reads the host details, turns GDAL logging off, runs a native core init on
 * Linux, creates the shared CatalogDB and starts a background notification scanner, in that order.
 * Each read opens its own NHibernate stateless session from the CatalogDB session factory, runs a
 * DetachedCriteria against it and copies the rows into a List before the session closes. Each
 * write goes through the CatalogDB AddItems, UpdateItems and RemoveItems methods. The static task
 * manager is separate: StartCatalogTaskManager must run before any task is queued.
 */
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using Catalog.API;
using Catalog.API.Utilities;
using Catalog.Importer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Impl;
using NHibernate.SqlCommand;
using OSGeo.GDAL;
using OSGeo.OGR;
using UIBase;
using Exception = System.Exception;
using File = System.IO.File;
using Task = System.Threading.Tasks.Task;

namespace Catalog.Model;

/// <summary>
/// Main Catalog API
/// </summary>
public partial class CatalogAPI
{
    #region Variables

    #region zPublic

    public static bool NoStatistics { set; get; }

    #endregion

    #region zInternal

    /// <summary>
    /// Shared database gateway, created once inside Init before the instance is published. Every
    /// query below takes its session factory from CurrentDatabaseContext, so any call made before
    /// Instance has finished setup would find this field null.
    /// </summary>
    internal static CatalogDB _CatalogDB;

    #endregion

    #region Public

    // CatalogTaskManager
    public static CatalogTaskManager _CatalogTaskManager;

    #endregion

    #region Private

    //The attributes that identify the server that runs CatalogAPI
    private string _ServerHostIP;
    private string _ServerHostName;
    private string _ServerHostDesc;
    private string _ServerHostFullDesc;

    /// <summary>
    /// Singleton slot, assigned only as the last step of Init. The unlocked check in Instance
    /// therefore sees null until GDAL, the native core, the database and the scanner have all been
    /// set up.
    /// </summary>
    private static CatalogAPI _Instance;

    #endregion

    #region Constants

    public const double LatlonWorldSize = 360.0;

    public const double WorldSize = 40075000.0;

    public const double NumOfFearuresPerBlock = 500.0;

    #endregion

    #region Functions

    /// <summary>
    /// Binds to the CoreInit export of the native SGSHelper library with the Cdecl convention. Init
    /// calls it only when running on Linux.
    /// </summary>
    [DllImport("SGSHelper", CharSet = CharSet.Unicode, EntryPoint = "CoreInit", CallingConvention = CallingConvention.Cdecl)]
    public static extern void CoreInit();

    #endregion

    #region Catalog info related variables

    /// <summary>
    /// Read-only views of the four host fields that FillHostDesc fills by reference in the
    /// constructor. ServerPublicAccessUrl is the exception: it is settable and is not filled here.
    /// </summary>
    public string ServerHostIP { get { return _ServerHostIP; } }
    public string ServerHostName { get { return _ServerHostName; } }
    public string ServerHostDesc { get { return _ServerHostDesc; } }
    public string ServerHostFullDesc { get { return _ServerHostFullDesc; } }
    public string ServerPublicAccessUrl { get; set; }

    #endregion

    #endregion

    public int MAX_RESULTS = 100;

    /// <summary>
    /// Private, so the only way to get an instance is through Instance. The host fields are filled
    /// before Init runs, so they are ready by the time the instance is published.
    /// </summary>
    private CatalogAPI()
    {
        //Fill the server host attributes
        FillHostDesc(ref _ServerHostIP, ref _ServerHostName, ref _ServerHostDesc, ref _ServerHostFullDesc);
    }

    #region Properties

    public static CatalogAPI Instance
    {
        get
        {
            // Fast path that skips the lock once setup has completed.
            if (_Instance != null)
                return _Instance;

            lock (o_LockInstance)
            {
                // A second check under the lock, so that two threads racing past the fast path
                // build the instance only once.
                if (_Instance != null)
                    return _Instance;

                // The new object is not stored here. Init stores it in _Instance only if every
                // setup step succeeds. If Init throws, _Instance stays null, the exception reaches
                // the caller, and the next access tries again from scratch.
                var catalogAPI = new CatalogAPI();
                catalogAPI.Init();
            }
            return _Instance;
        }
    }
    #endregion

    /// <summary>
    /// Init static functions such as GDAL settings, DBContext etc.
    /// </summary>
    private void Init()
    {
        // Instance already holds o_LockInstance when it calls Init, and C# lock is reentrant, so
        // this nested lock does not block that thread. It does guard any other caller of Init.
        lock (o_LockInstance)
        {
            //Ensure the initialization runs only once
            if (_Instance != null)
                return;

            // Turns off GDAL's CPL logging and debug output before any GDAL or OGR use in the
            // process.
            Gdal.SetConfigOption("CPL_LOG", "OFF");
            Gdal.SetConfigOption("CPL_DEBUG", "OFF");

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                CoreInit();
            }

            //Init the Catalog DB
            _CatalogDB = new CatalogDB();
            // The database must be ready before the notification scanner starts, because the
            // scanner reads its requests from the DB.
            _CatalogDB.Init();

            //Start a separate thread to detect notificataion requests in the DB for the Catalog controller
            StartNotificataionScanner();

            // Publishing is the final step, which is what lets the checks in Instance rely on a
            // non-null value meaning setup is complete.
            _Instance = this;
        }
    }

    public void StartCatalogTaskManager()
    {
        // Calling this a second time does nothing while a manager is running. There is no lock
        // here, so two concurrent first calls could each create a manager.
        if (_CatalogTaskManager != null)
            return;

        _CatalogTaskManager = new CatalogTaskManager();
        _CatalogTaskManager.Start();
    }

    public void StopCatalogTaskManager()
    {
        if (_CatalogTaskManager != null)
        {
            // The field is cleared after Stop, so a later StartCatalogTaskManager call creates and
            // starts a fresh manager.
            _CatalogTaskManager.Stop();
            _CatalogTaskManager = null;
        }
    }

    /// <summary>
    /// Add an entity to be executed with next priority
    /// </summary>
    /// <param name="entity"></param>
    public void AddTaskAsNext(Entity entity)
    {
        // Requires StartCatalogTaskManager to have run first. Until then, or after
        // StopCatalogTaskManager, _CatalogTaskManager is null.
        _CatalogTaskManager.AddAsNext(entity);
    }

    private void StartNotificataionScanner()
    {
        // Runs the scanner on the thread pool. The returned Task is not kept, so nothing here
        // waits on it or observes its result.
        Task.Run(HttpNotificationsHandler.GetNotificationsFromDB);
    }

    public string GetVersion()
    {
        var catalogVersions = new List<CatalogVersion>();
        DetachedCriteria detachedCriteria = DetachedCriteria.For<CatalogVersion>();
        using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
        {
            // Loads every CatalogVersion row, with no filter.
            catalogVersions = new List<CatalogVersion>(detachedCriteria.GetExecutableCriteria(session).List<CatalogVersion>());
        }

        if (catalogVersions == null || catalogVersions.Count == 0)
            return null;

        // Returns the largest Ver value among the rows. Returns null when the table is empty.
        return catalogVersions.Select(x => x.Ver).Max();
    }


    /// <summary>
    /// Returns The list of DataSource based on input parameters
    /// </summary>
    /// <param name="site">The site </param>
    /// <param name="type">DataSource type</param>
    /// <param name="name">The Name of  DataSource</param>
    /// <param name="catalogId">Catalog Id</param>
    /// <param name="sortExpression">Sort exprasion</param>
    /// <param name="sortDirection">Sort Directiion</param>
    /// <param name="category">Category</param>
    /// <param name="skipRecords">Records count to skip</param>
    /// <param name="maxRecords">Max countr of records</param>
    /// <returns></returns>
    public List<CatalogDataSource> GetDataSources(CatalogSite site = null, CatalogDataSourceType? type = null, string name = null, long? catalogId = null, string sortExpression = null, string sortDirection = null, Category category = null, int? skipRecords = null, int? maxRecords = null)
    {
        var catalogDataSources = new List<CatalogDataSource>();
        // The "s" alias joins Site, so the site filter below can compare against s.Id.
        DetachedCriteria detachedCriteria = DetachedCriteria.For<CatalogDataSource>().CreateAlias("Site", "s");

        if (site != null)
        {
            detachedCriteria = detachedCriteria.Add(Restrictions.Or(Restrictions.IsNotNull("Site"), Restrictions.Eq("IsDeleted", true)));
        }

        if (type != null)
            detachedCriteria = detachedCriteria.Add(Restrictions.Eq("DataSourceType", type));

        if (name != null)
            detachedCriteria = detachedCriteria.Add(Restrictions.Eq("Name", name).IgnoreCase());

        if (catalogId != null)
            detachedCriteria = detachedCriteria.Add(Restrictions.IdEq(catalogId.Value));

        if (site != null)
            detachedCriteria = detachedCriteria.Add(Restrictions.Eq("s.Id", site.Id));

        if (category != null)
            detachedCriteria = detachedCriteria.Add(Restrictions.And(Restrictions.IsNotNull("DefaultCategory"), Restrictions.Eq("DefaultCategory", category)));

        if (!string.IsNullOrEmpty(sortExpression))
        {
            // The ConnectionString sort key maps to these five connection columns, ordered in this
            // sequence. Any other key is read as a comma-separated list of property names.
            var mappedSortExpressions = new[] { "ConnPath", "ConnServer", "ConnDatabase", "ConnServiceName", "ConnUsername" };

            if (sortExpression != "ConnectionString")
            {
                mappedSortExpressions = sortExpression.Split(',').Select(x => x.Trim()).ToArray();
            }

            foreach (var expression in mappedSortExpressions)
            {
                // One direction applies to every key, and any value other than exactly
                // "Descending" sorts ascending. For example, sortExpression "Name, Id" with
                // "Descending" adds Order.Desc("Name") and then Order.Desc("Id").
                detachedCriteria = detachedCriteria.AddOrder(sortDirection == "Descending" ? Order.Desc(expression) : Order.Asc(expression));
            }
        }
        else
        {
            // Without a sort key, results are ordered by Id so that paging with skipRecords and
            // maxRecords gives a stable sequence.
            detachedCriteria = detachedCriteria.AddOrder(Order.Asc("Id"));
        }

        using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
        {
            var searchCriteria = detachedCriteria.GetExecutableCriteria(session);
            // Paging values apply only when they are positive. Null or 0 means no offset, or no
            // limit.
            if (skipRecords is > 0)
            {
                searchCriteria.SetFirstResult(skipRecords.Value);
            }
            if (maxRecords is > 0)
            {
                searchCriteria.SetMaxResults(maxRecords.Value);
            }

            catalogDataSources = searchCriteria.List<CatalogDataSource>().ToList();
        }
        return catalogDataSources;
    }

    /// <summary>
    /// Get All DataSources On Site
    /// </summary>
    /// <param name="site">The Site</param>
    /// <returns></returns>
    public List<CatalogDataSource> GetDataSources(CatalogSite site)
    {
        // This overload rejects a null site. The optional-parameter overload would treat a null
        // site as "all sites".
        if (site == null)
            throw new Exception("Site cannot be null");

        return GetDataSources(site: site, type: null);
    }

    /// <summary>
    /// Returns DataSource by Id
    /// </summary>
    /// <param name="dataSourceId"> Id of DataSource</param>
    /// <returns></returns>
    public CatalogDataSource GetDataSource(long dataSourceId)
    {
        var catalogDataSources = new List<CatalogDataSource>();
        DetachedCriteria detachedCriteria = DetachedCriteria.For<CatalogDataSource>().Add(Restrictions.IdEq(dataSourceId));
        using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
        {
            catalogDataSources = new List<CatalogDataSource>(detachedCriteria.GetExecutableCriteria(session).List<CatalogDataSource>());
        }

        // Returns null both when no row matches and when more than one does.
        if (catalogDataSources.Count() != 1)
            return null;
        return catalogDataSources.First();
    }

    /// <summary>
    /// Get DataSource by name and Site
    /// </summary>
    /// <param name="dataSourceName">DataSource</param>
    /// <param name="site">Catalog Site</param>
    /// <returns></returns>
    public CatalogDataSource GetDataSource(string dataSourceName, CatalogSite site)
    {
        var catalogDataSources = new List<CatalogDataSource>();
        // The site must not be null, because site.Id is read while the query is built. The name
        // comparison is case-insensitive.
        DetachedCriteria detachedCriteria = DetachedCriteria.For<CatalogDataSource>().CreateAlias("Site", "s").Add(Restrictions.Eq("s.Id", site.Id)).Add(Restrictions.Eq("Name", dataSourceName).IgnoreCase());
        using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
        {
            catalogDataSources = new List<CatalogDataSource>(detachedCriteria.GetExecutableCriteria(session).List<CatalogDataSource>());
        }

        if (catalogDataSources.Count() != 1)
            return null;
        return catalogDataSources.First();
    }

    /// <summary>
    /// Check Connection up DataSource
    /// </summary>
    /// <param name="dataSource">the DataSource</param>
    /// <returns></returns>
    public bool CheckConnection(CatalogDataSource dataSource)
    {
        // The connection check runs through a CatalogImporter bound to the DB catalog context,
        // using the import parameters that GetImportParams builds from the data source.
        CatalogImporter ci = new CatalogImporter(_CatalogDB.CatalogContext_);
        var catalogImporterSourceParams = GetImportParams(dataSource: dataSource);
        return ci.CheckConnection(catalogImporterSourceParams);
    }

    /// <summary>
    /// Add the items to DB DataSource table
    /// </summary>
    /// <param name="items">the Item List to add</param>
    public void AddDataSource(List<CatalogDataSource> items)
    {
        //Validate the input and/or dependencies
        if (items == null || items.Count == 0)
            return;

        // Null or empty input has already returned above, so the DB is only called when there is
        // at least one item.
        _CatalogDB.AddItems(items);
    }

    /// <summary>
    /// Update the items in DB DataSource table
    /// </summary>
    /// <param name="items">the Item List to update</param>
    public void UpdateDataSource(List<CatalogDataSource> items)
    {
        //Validate the input and/or dependencies
        if (items == null || items.Count == 0)
            return;

        _CatalogDB.UpdateItems(items);
    }

    private void RemoveDataSource(List<CatalogDataSource> items)
    {
        //Remove the items from DB
        _CatalogDB.RemoveItems(items);
    }

    /// <summary>
    /// Remove the DataSource by Id
    /// </summary>
    /// <param name="dataSourceId">DataSource Id</param>
    /// <param name="deletePermanently"> Delete permanently if true, keep the dependency Spatial Sources if false</param>
    public void RemoveDataSource(long dataSourceId, bool deletePermanently = false)
    {
        // Fetches the data source's current layers, which are the spatial sources that depend on
        // it.
        CatalogDataSource dataSource = GetDataSource(dataSourceId);
        var dependencySpatialSources = GetLayers(dataSource.Site, dataSource, null, null, 0, 0, null, null, null, false, null, null, null, "", false);

        //we're ready to mark it deleted
        if (GetDeletedLayers(dataSource).Count > 0 || dependencySpatialSources.Count > 0)
        {
            // Soft delete happens only when there are dependent or already-deleted layers and
            // deletePermanently is false. With no layers of either kind, the method falls through
            // to permanent removal even when deletePermanently is false.
            if (!deletePermanently)
            {
                // Each dependent layer is flagged deleted and stamped with the current UTC time
                // through UpdateItemDeleted.
                dependencySpatialSources.ForEach(x => UpdateItemDeleted(x));
                dataSource.IsDeleted = true;

                var listAliases = new List<LayerAlias>();
                // Both alias slots of each layer are collected, skipping empty ones, so the
                // aliases are hidden along with their layer.
                dependencySpatialSources.Where(x => x.Alias1 is not null).ForEach(y => listAliases.Add(y.Alias1));
                dependencySpatialSources.Where(x => x.Alias2 is not null).ForEach(y => listAliases.Add(y.Alias2));
                listAliases.ForEach(x => x.IsDeleted = true);

                // Three separate updates persist the soft delete: aliases, then layers, then the
                // data source itself.
                _CatalogDB.UpdateItems<LayerAlias>(listAliases);
                _CatalogDB.UpdateItems(dependencySpatialSources);
                _CatalogDB.UpdateItems<CatalogDataSource>(new() { dataSource });
                return;
            }
        }

        //delete permanently mode, we need to delete all dependent spatial sources
        RemoveLayers(dependencySpatialSources, true, null);
        // Groups that point at this data source are detached and saved before the data source row
        // is removed, so no group is left referencing a row that no longer exists.
        var groups = GetGroupsByDataSourceId(dataSourceId);
        foreach (CatalogGroup group in groups)
        {
            group._DataSource = null;
        }
        UpdateGroups(groups); //update groups in DB
        RemoveDataSource(new() { dataSource }); //remove DataSource from DB
    }

    /// <summary>
    /// Marks a spatial item as deleted.
    /// </summary>
    /// <param name="item"></param>
    private void UpdateItemDeleted(SpatialItem item)
    {
        // A null item is ignored. Otherwise the item is flagged with IsDeleted and DeletedAt in
        // memory only; the caller persists it.
        if (item == null)
            return;

        item.IsDeleted = true;
        item.DeletedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns All records from DefaultOwners table related to catalog User
    /// </summary>
    /// <param name="catalogUser">The Catalog User</param>
    /// <returns></returns>
    public List<DataSourceDefaultOwner> GetDataSourcesDefaultOwners(CatalogUser catalogUser)
    {
        var dataSourceDefaultOwners = new List<DataSourceDefaultOwner>();
        // A null user yields an empty list without querying the DB.
        if (catalogUser == null)
            return dataSourceDefaultOwners;

        // Left-joins Owner as "o" and keeps only rows whose owner id equals the user's id.
        DetachedCriteria detachedCriteria = DetachedCriteria.For<DataSourceDefaultOwner>().CreateAlias("Owner", "o", JoinType.LeftOuterJoin).Add(Restrictions.Eq("o.Id", catalogUser.Id));
        using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
        {
            dataSourceDefaultOwners = new List<DataSourceDefaultOwner>(detachedCriteria.GetExecutableCriteria(session).List<DataSourceDefaultOwner>());
        }

        return dataSourceDefaultOwners;
    }

    /// <summary>
    /// Get DataSource Default Owner from DefaultOwner table
    /// </summary>
    /// <param name="dataSource"></param>
    /// <returns></returns>
    public DataSourceDefaultOwner GetDataSourceDefaultOwner(CatalogDataSource dataSource)
    {
        if (dataSource == null)
            return null;

        var dataSourceDefaultOwners = new List<DataSourceDefaultOwner>();

        DetachedCriteria detachedCriteria = DetachedCriteria.For<DataSourceDefaultOwner>()
            .CreateAlias("_DataSource", "ds", JoinType.LeftOuterJoin)
            .Add(Restrictions.Eq("ds.Id", dataSource.Id));

        using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
        {
            dataSourceDefaultOwners = new List<DataSourceDefaultOwner>(detachedCriteria.GetExecutableCriteria(session).List<DataSourceDefaultOwner>());
        }

        // Returns the first matching row, or null when the data source has no default-owner row.
        return dataSourceDefaultOwners.FirstOrDefault();
    }

    /// <summary>
    /// Update DataSource Default Owner in DefaultOwner table
    /// </summary>
    /// <param name="currentOwner">The Current Owner</param>
    /// <param name="newOwner">The New Owner</param>
    public void UpdateDataSourcesDefaultOwner(CatalogUser currentOwner, CatalogUser newOwner)
    {
        // Nothing happens if the current owner has no default-owner rows.
        var dataSourceDefaultOwners = GetDataSourcesDefaultOwners(currentOwner);
        if (dataSourceDefaultOwners.Count == 0)
            return;

        List<CatalogDataSource> dataSources = new List<CatalogDataSource>();

        // With no new owner, each affected data source has AutoScan switched off and saved, and
        // its default-owner row is deleted.
        if (newOwner == null)
        {
            foreach (var dataSourcesDefaultOwner in dataSourceDefaultOwners)
            {
                dataSourcesDefaultOwner._DataSource.AutoScan = false;
            }

            UpdateDataSource(dataSourceDefaultOwners.Select(x => x._DataSource).ToList());
            _CatalogDB.RemoveItems<DataSourceDefaultOwner>(dataSourceDefaultOwners);
            return;
        }
        // Otherwise the rows are kept and each one is reassigned to the new owner.
        foreach (var dataSourcesDefaultOwner in dataSourceDefaultOwners)
        {
            dataSourcesDefaultOwner.Owner = newOwner;
        }

        UpdateDataSource(dataSources); //update DataSourceTable    
        _CatalogDB.UpdateItems(dataSourceDefaultOwners); //Update DataSourceDefaultOwner table
    }
    /// <summary>
    /// Update DataSource Default Owner in DefaultOwner table
    /// </summary>
    /// <param name="dataSource">The DataSource</param>
    /// <param name="owner">The New Owner</param>
    public void UpdateDataSourceDefaultOwner(CatalogDataSource dataSource, CatalogUser owner)
    {
        // Acts as an upsert: if no default-owner row exists for this data source, one is inserted;
        // otherwise the existing row gets the new owner.
        var dataSourceDefaultOwners = GetDataSourceDefaultOwner(dataSource);
        if (dataSourceDefaultOwners == null)
        {
            DataSourceDefaultOwner defaultOwner = new DataSourceDefaultOwner()
            {
                _DataSource = dataSource,
                Owner = owner
            };
            _CatalogDB.AddItems<DataSourceDefaultOwner>(new List<DataSourceDefaultOwner>() { defaultOwner });

        }
        else
        {
            dataSourceDefaultOwners.Owner = owner;
            _CatalogDB.UpdateItems<DataSourceDefaultOwner>(new List<DataSourceDefaultOwner>() { dataSourceDefaultOwners });
        }
    }

    /// <summary>
    /// Returns the list o Sites
    /// </summary>
    /// <returns></returns>
    public List<CatalogSite> GetSites()
    {
        // Loads every site, with no filter, ordering or limit.
        var catalogSites = new List<CatalogSite>();
        DetachedCriteria detachedCriteria = DetachedCriteria.For<CatalogSite>();
        using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
        {
            catalogSites = new List<CatalogSite>(detachedCriteria.GetExecutableCriteria(session).List<CatalogSite>());
        }
        return catalogSites;
    }

    public List<CatalogSite> GetSites(int? skipRecords, int? maxRecords, bool isOrderByDesc = false)
    {
        var catalogSites = new List<CatalogSite>();
        DetachedCriteria detachedCriteria = DetachedCriteria.For<CatalogSite>();
        // Always ordered by Id descending, with paging applied the same way as in GetDataSources.
        detachedCriteria = detachedCriteria.AddOrder(Order.Desc("Id"));
        using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
        {

            var searchCriteria = detachedCriteria.GetExecutableCriteria(session);
            if (skipRecords is > 0)
            {
                searchCriteria.SetFirstResult(skipRecords.Value);
            }
            if (maxRecords is > 0)
            {
                searchCriteria.SetMaxResults(maxRecords.Value);
            }

            catalogSites = searchCriteria.List<CatalogSite>().ToList();
        }
        return catalogSites;
    }

    private static (List<T>, List<T>, string) SearchNumericColumn<T>(string tableName, string columnName, string searchString, int? maxRecords, long id, IStatelessSession session) where T : class
    {
        // A search string that does not parse as a long returns both lists as null together with
        // an error message.
        if (!long.TryParse(searchString, out long searchId))
            return (null, null, "Cannot convert searchString to long!");

        var query = $"SELECT * FROM {tableName} WHERE CAST({columnName} AS VARCHAR) LIKE :searchString AND Site = {id} LIMIT {maxRecords} "; // like query
        // The search string is bound as a parameter with "%" appended, which makes it a prefix
        // match on the numeric column cast to text. For example, "12" matches 12, 120 and 1234.
        var list = session.CreateSQLQuery(query).AddEntity(typeof(T)).SetParameter("searchString", searchString + "%").List<T>().ToList();

        // The second list is always null on this path, and an empty string signals success.
        return (list, null, "");
    }

    /// <summary>
    /// Returns the list of Catalog sites by SiteIds
    /// </summary>
    /// <param name="siteIds">The ids of site</param>
    /// <returns></returns>
    public List<CatalogSite> GetSites(List<long> siteIds)
    {
        var catalogSites = new List<CatalogSite>();
        using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
        {
            // Loads the sites whose Id appears in siteIds.
            catalogSites = new List<CatalogSite>(DetachedCriteria.For<CatalogSite>().Add(Restrictions.In("Id", siteIds)).GetExecutableCriteria(session).List<CatalogSite>());
        }
        return catalogSites;
    }

    /// <summary>
    /// Returns the list of Catalog sites by ServerName
    /// </summary>
    /// <param name="serverNames">The list of server names</param>
    /// <returns></returns>
    public List<CatalogSite> GetSites(List<string> serverNames)
    {
        var catalogSites = new List<CatalogSite>();
        AbstractCriterion singleCriterion = null;
        foreach (var server in serverNames)
        {
            // Null or empty names are skipped. The rest are combined with OR as case-insensitive
            // equality tests, so the list "A", "", "B" becomes Name = A OR Name = B.
            if (!string.IsNullOrEmpty(server))
            {
                var currentCriterion = Restrictions.Eq("Name", server).IgnoreCase();
                if (singleCriterion == null)
                    singleCriterion = currentCriterion;
                else
                    singleCriterion = Restrictions.Or(singleCriterion, currentCriterion);
            }
        }
        // If no usable name was given, an empty list is returned without opening a session.
        if (singleCriterion == null)
            return catalogSites;

        using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
        {
            catalogSites = new List<CatalogSite>(DetachedCriteria.For<CatalogSite>().Add(singleCriterion).GetExecutableCriteria(session).List<CatalogSite>());
        }
        return catalogSites;
    }

    /// <summary>
    /// Get CatalogSite by Id
    /// </summary>
    /// <param name="id">Id of Site</param>
    /// <returns></returns>
    public CatalogSite GetSite(long id)
    {
        var catalogSites = new List<CatalogSite>();

        DetachedCriteria detachedCriteria = DetachedCriteria.For<CatalogSite>().Add(Restrictions.IdEq(id));
        using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
        {
            catalogSites = new List<CatalogSite>(detachedCriteria.GetExecutableCriteria(session).List<CatalogSite>());
        }
        // Returns null when no site has this Id.
        return catalogSites.FirstOrDefault();
    }

    /// <summary>
    /// Get CatalogSite by Site Name
    /// </summary>
    /// <param name="siteName">Name of Site</param>
    /// <returns></returns>
    public CatalogSite GetSite(string siteName)
    {
        using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
        {
            // Here the name comparison is case-sensitive. UniqueResult returns null when no site
            // matches and throws if more than one does.
            var site = DetachedCriteria.For<CatalogSite>().Add(Restrictions.Eq("Name", siteName)).GetExecutableCriteria(session).UniqueResult<CatalogSite>();
            return site ?? null;
        }
    }

    /// <summary>
    /// Get Default CatalogSite
    /// </summary>
    /// <returns>The Default Site</returns>
    public CatalogSite GetDefaultSite()
    {
        var catalogSites = new List<CatalogSite>();

        // Returns the first site flagged IsDefault, or null if none is flagged.
        DetachedCriteria detachedCriteria = DetachedCriteria.For<CatalogSite>().Add(Restrictions.Eq("IsDefault", true));
        using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
        {
            catalogSites = new List<CatalogSite>(detachedCriteria.GetExecutableCriteria(session).List<CatalogSite>());
        }
        return catalogSites.FirstOrDefault();
    }

    public async Task<CatalogSite> GetDefaultSiteAsync()
    {
        var catalogSites = new List<CatalogSite>();

        DetachedCriteria detachedCriteria = DetachedCriteria.For<CatalogSite>().Add(Restrictions.Eq("IsDefault", true));
        using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
        {
            // Same as GetDefaultSite, but the list is loaded asynchronously. The session stays
            // open until the awaited load has finished.
            catalogSites = new List<CatalogSite>(await detachedCriteria.GetExecutableCriteria(session).ListAsync<CatalogSite>());
        }
        return catalogSites.FirstOrDefault();
    }

    /// <summary>
    /// Returns the list of Catalog Site based on input parameters
    /// </summary>
    /// <param name="name">the Name of Site</param>
    /// <param name="query">the query string</param>
    /// <param name="maxResults">Max records</param>
    /// <param name="sortExpression">sort expresssion</param>
    /// <param name="sortDirection">sort direction</param>
    /// <returns></returns>
    public List<CatalogSite> GetSites
    (
        string name = null,
        string query = null,
        Dictionary<string, FieldDetails> fieldsTranslate = null,
        int maxResults = 0,
        string sortExpression = null,
        string sortDirection = null
    )
    {
        var catalogSites = new List<CatalogSite>();
        DetachedCriteria detachedCriteria = DetachedCriteria.For<CatalogSite>();
        if (name != null)
            detachedCriteria = detachedCriteria.Add(Restrictions.Eq("Name", name).IgnoreCase());

        if (!string.IsNullOrEmpty(query))
        {
            // Rewrites each " like X" clause, matched case-insensitively, into " * X " before the
            // query is converted. X stops at a space or ')', and X is wrapped in % unless it
            // already contains one. For example, "(Name like main)" becomes "(Name * %main% )",
            // while "Name like ab%" keeps "ab%" as it is.
            query = System.Text.RegularExpressions.Regex.Replace(query, " like ([^) ]+)", m =>
            {
                return " * " + (m.Groups[1].Value.Contains("%") ? m.Groups[1].Value : "%" + m.Groups[1].Value.Trim() + "%") + " ";
            }, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // The rewritten text is turned into a criterion using fieldsTranslate, and that
            // criterion is added to the query.
            detachedCriteria = detachedCriteria.Add(ConvertQueryToCriterion(query, fieldsTranslate));
        }

        //Add Ordering by
        if (!string.IsNullOrEmpty(sortExpression))
        {
            // Only a single sort property is accepted here, unlike the comma-separated list in
            // GetDataSources.
            detachedCriteria = detachedCriteria.AddOrder(sortDirection == "Descending" ? Order.Desc(sortExpression) : Order.Asc(sortExpression));
        }
        else
        {
            detachedCriteria = detachedCriteria.AddOrder(Order.Asc("Id"));
        }

        // A maxResults of 0 or less leaves the result count unlimited.
        if (maxResults > 0)
        {
            detachedCriteria = detachedCriteria.SetMaxResults(maxResults);
        }

        using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
        {
            catalogSites = new List<CatalogSite>(detachedCriteria.GetExecutableCriteria(session).List<CatalogSite>());
        }
        return catalogSites;
    }

    /// <summary>
    /// Add new Site to DB
    /// </summary>
    /// <param name="catalogSite">Catalog Site</param>
    public void AddSite(CatalogSite catalogSite)
    {
        if (catalogSite == null)
            return;

        // The site is stored first, so that the two config files created below can reference it.
        _CatalogDB.AddItems<CatalogSite>(new() { catalogSite });

        //when Site is created we need to create CatalogTE4WConfigFile and CatalogTEFConfigFile with BaseConfig for this site
        TE4WConfigFile te4WConfig = new TE4WConfigFile();
        te4WConfig.Name = "DefaultKml";
        te4WConfig.Site = catalogSite;
        // The new site's base TE4W config copies its XML from the default site's default TE4W
        // config.
        te4WConfig.XmlValue = GetDefaultTE4WConfig(GetDefaultSite()).XmlValue;
        te4WConfig.IsBaseConfig = true;
        _CatalogDB.AddItems<TE4WConfigFile>(new() { te4WConfig });

        TEFConfigFile teConfig = new TEFConfigFile();
        teConfig.Name = "DefaultConfig";
        teConfig.Site = catalogSite;
        // The base TEF config copies the default site's JSON, or gets an empty JSON object when
        // the default site has no TEF config.
        teConfig.JsonValue = GetDefaultTEFConfig(GetDefaultSite())?.JsonValue ?? JObject.Parse("{ }");
        teConfig.IsBaseConfig = true;
        _CatalogDB.AddItems<TEFConfigFile>(new() { teConfig });
    }
}
