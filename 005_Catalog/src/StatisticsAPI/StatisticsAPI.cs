using Catalog.API.Utilities;
using Catalog.Model;
using NHibernate;
using LanriDor;
using IxvaTo.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using File = System.IO.File;
using Logger = LanriDor.Logger;
using Task = System.Threading.Tasks.Task;

namespace Catalog.StatisticsAPI
{
    /// <summary>
    /// Process-wide collector for statistics rows. Callers only enqueue rows. One background loop
    /// groups them in memory, writes them to the statistics database at a configurable interval,
    /// and refreshes Overview.
    /// </summary>
    public class StatisticsAPI
    {
        #region singleton

        /////---------------------------------------------------------------------
        /////
        ///// this code sample creates a Singleton.
        ///// it is the simplest (in fact the default implementation) that is thread safe.
        ///// 
        ///// the trick is to use a 'sacrificial' object: because we want to protect the 
        ///// creation of the singleton object we need to use a lock() statement.
        ///// to do that correctly we need to use a helper object to lock on (has to be static).
        /////
        ///// if we would have locked on the instance object this would have locked every
        ///// operation on that object. so we need a totally different object.
        ///// it is possible to use 'typeof(singleton)' but better to be 
        ///// specific about this specific singleton
        /////

        // this is to use in the lock statement only
        private static object m_InstanceLocker = new object();
        private DBManager m_DBManager;
        private static StatisticsAPI _Instance = null;
        public OverviewResult Overview { get; private set; }

        // this queue is used to store the rows need to be dealt with in the async thread that following
        private Queue<StatisticInputRow> m_JobsQueue = new Queue<StatisticInputRow>();
        private object m_QueueLocker = new object();
        private static Thread m_JobScanner = null;

        private Dictionary<int, StatisticInputRow> DataAggregatedRows = new Dictionary<int, StatisticInputRow>();
        private Dictionary<string, StatisticInputRow> UploadAggregatedRows = new Dictionary<string, StatisticInputRow>();

        private DateTime LastDBUpdate = DateTime.MinValue;

        #endregion singleton

        #region public methods

        private StatisticsAPI()
        {
        }

        public static StatisticsAPI Instance
        {
            get
            {
                // This uses the 'double check' or 'double lock' pattern that allows for much faster
                // instance queries after the first (construction) use.
                // ----------------------------------------------
                // we're going to test the instance before we take the lock.
                if (_Instance != null)
                    return _Instance;
                // ok, no instance in place, so lock ourselves down.
                lock (m_InstanceLocker)
                {
                    // once inside the lock test if the instance is there, someone already
                    // created it for us... in the mean time
                    if (_Instance != null)
                        return _Instance;

                    // we can now safely create the instance
                    // ----------------------------------------------
                    Logger.Debug("Init: StatisticsAPI.Instance started");
                    StatisticsAPI instance = null;
                    try
                    {
                        instance = new StatisticsAPI();
                        // With statistics disabled, the instance is stored without a DBManager, an
                        // Overview or a background thread. The Add methods return early in that
                        // mode, but the report, autocomplete and export methods would reach the
                        // null m_DBManager.
                        if (CatalogAPI.NoStatistics)
                        {
                            _Instance = instance;
                            return _Instance;
                        }

                        string fileName = Path.Combine(SGConfigurationManager.AppSettings["SharedDataPath"], Methods.GetCatalogDBFileName());
                        if (Directory.GetParent(fileName) != null)
                        {
                            fileName = Directory.GetParent(fileName).FullName;
                        }

                        fileName = Path.Combine(fileName, "sgstatistics.db");
                        // A path that starts with exactly two backslashes followed by another
                        // character gets one more backslash in front. Paths with one or three or
                        // more leading backslashes are left as they are.
                        if (Regex.IsMatch(fileName, @"^[\\][\\][^\\]"))
                        {
                            fileName = "\\" + fileName;
                        }

                        instance.m_DBManager = new DBManager();

                        InitInstance(instance);
                    }
                    catch (Exception ex)
                    {
                        // The instance is not stored when setup throws, so a later call retries
                        // the setup instead of reusing a partly set up object.
                        Logger.Error("Failed to connect statistics db", ex);
                        return instance;
                    }

                    // remember the new instance so that no other instance will need to be created
                    _Instance = instance;
                }

                return _Instance;
            }
        }

        private static void InitInstance(StatisticsAPI instance)
        {
            instance.Overview = new OverviewResult();
            instance.m_DBManager.Connect();
            instance.InitJobScanner();
            Logger.Debug("Init: StatisticsAPI.Instance ended");
        }

        #endregion singleton

        #region private methods

        private void InitJobScanner()
        {
            // The guard is static, so only one worker thread is ever started per process, whatever
            // the number of instances.
            if (m_JobScanner != null)
                return;

            m_JobScanner = new Thread(DoWork);
            m_JobScanner.IsBackground = true;
            m_JobScanner.Start();
        }

        /// <summary>
        /// Add information row to the queue on data service request.
        /// </summary>
        /// <param name="layer">layer (relevant table = spatialitems)</param>
        /// <param name="serviceType">Service (relevant table = services)</param>
        /// <param name="user">calling user (relevant table = users)</param>
        /// <param name="requestIP">Request IP (relevant table = requestip)</param>
        /// <param name="sessionId">Session Id</param>
        /// <param name="publicProjectLayer">Public project layer (parent of layer with public-runtime flag). (relevant table = spatialitems)</param>
        /// <param name="size">Number of bytes sent in the response</param>
        public void AddStreamData(SpatialItem layer, SGServiceType serviceType, CatalogUser user, string requestIP, string sessionId, SpatialItem publicProjectLayer, long size)
        {
            if (CatalogAPI.NoStatistics)
            {
                return;
            }
            try
            {
                // layer and layer.ItemUser are dereferenced here and must be non-null, while user
                // may be null. Any exception is logged and the request is not recorded.
                StatisticInputRow r = new StatisticInputRow
                {
                    Layer = layer,
                    ExecutionDt = DateTime.UtcNow,
                    ServiceTypeId = serviceType,
                    ServerName = CatalogAPI.Instance.ServerHostName,
                    ServerIP = CatalogAPI.Instance.ServerHostIP,
                    RowSite = layer.ItemUser.Site,
                    RowGroup = user?._Group,
                    RowUser = user,
                    RequestIP = requestIP,
                    SessionId = sessionId,
                    PublicProjectLayer = publicProjectLayer,
                    Size = size
                };

                AddData(r);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to write statistics", ex);
            }
        }

        public void AddUploadData(string fullPath, string fileName, long fileOriginalSize, long uploadsize, SpatialItem layer, IPHostEntry ipHostEntry, CatalogSite site, CatalogUser user, string requestIP)
        {
            if (CatalogAPI.NoStatistics)
            {
                return;
            }
            try
            {
                // Here site comes from the caller, so layer may be null.
                StatisticInputRow r = new StatisticInputRow
                {
                    Layer = layer,
                    ExecutionDt = DateTime.UtcNow,
                    ServiceTypeId = SGServiceType.Upload,
                    ServerName = CatalogAPI.Instance.ServerHostName,
                    ServerIP = CatalogAPI.Instance.ServerHostIP,
                    RowSite = site,
                    RowGroup = user?._Group,
                    RowUser = user,
                    RequestIP = requestIP,
                    UploadFullPath = fullPath,
                    UploadFileName = fileName,
                    FileOriginalSize = fileOriginalSize,
                    Size = uploadsize
                };

                AddData(r);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to write statistics", ex);
            }
        }

        /// <summary>
        /// Add data to the queue for the async inserts to the sql
        /// </summary>
        /// <param name="row"></param>
        private void AddData(StatisticInputRow row)
        {
            lock (m_QueueLocker)
            {
                m_JobsQueue.Enqueue(row);
            }
        }

        /// <summary>
        /// The function is intendent to calculate what rows should be inserted into the data / uoloads table, and in which foreign keys tables, and then 
        /// triggers the calculation of the sql string and the insert itself
        /// </summary>
        private async void DoWork()
        {
            while (true)
            {
                try
                {
                    var localQueue = new Queue<StatisticInputRow>();
                    try
                    {
                        //Lock the queue every second and check if there are new data to write
                        if (m_JobsQueue.Count > 0)
                        {
                            // first lets copy the current queue to local queue and reset the main queue
                            lock (m_QueueLocker)
                            {
                                // Swapping the whole queue under the lock keeps producers blocked
                                // only for the swap. The rows are then drained outside the lock.
                                // The Count check above is read without the lock, so a row
                                // enqueued just after it is picked up on the next pass.
                                localQueue = m_JobsQueue;
                                m_JobsQueue = new Queue<StatisticInputRow>();
                            }

                            while (localQueue.Count > 0)
                            {
                                var newRow = localQueue.Dequeue();
                                if (newRow.ServiceTypeId != SGServiceType.Upload)//group by all the fields of table data, except for execution_dt
                                {
                                    // Non-upload rows are merged by a hash of every data column
                                    // except execution_dt. The first row seen for a key is kept
                                    // and its field values are written. TotalSize and
                                    // TotalRequests add up every merged row, including that first
                                    // one. For example, three requests of 100, 200 and 300 bytes
                                    // give one row with TotalRequests 3 and TotalSize 600.
                                    var key = newRow.GetHashCode(TargetTableEnum.data);
                                    //create new item in the dictionrary for the key if it isn't exist
                                    if (!DataAggregatedRows.ContainsKey(key))
                                    {
                                        DataAggregatedRows.Add(key, newRow);
                                    }

                                    DataAggregatedRows[key].TotalSize += newRow.Size;
                                    DataAggregatedRows[key].TotalRequests++;
                                }
                                else
                                {
                                    // Upload rows are merged per full file path. The first row is
                                    // kept, a later non-null Layer replaces its layer, and
                                    // TotalUploaded sums the upload sizes.
                                    if (!UploadAggregatedRows.ContainsKey(newRow.UploadFullPath))
                                    {
                                        UploadAggregatedRows.Add(newRow.UploadFullPath, newRow);
                                    }

                                    var row = UploadAggregatedRows[newRow.UploadFullPath];
                                    if (newRow.Layer != null)
                                        row.Layer = newRow.Layer;
                                    row.TotalUploaded += newRow.Size;
                                }
                            }
                        }

                        //only start writing the rows to the database every Config.UpdateStatisticsDBPeriodSeconds and if there is at least one item in the dictionary
                        int waitTimeSecond = 0;
                        // A missing setting means 60 seconds. A value that is not a number parses
                        // to 0 and, like any value of zero or below, also becomes 60.
                        int.TryParse(SGConfigurationManager.AppSettings["UpdateStatisticsDBPeriodSeconds"]?.ToString() ?? "60", out waitTimeSecond);
                        if (waitTimeSecond <= 0)
                            waitTimeSecond = 60;

                        // LastDBUpdate starts at MinValue, so the first pending rows are written
                        // on the first pass. After that, a write happens only when more than
                        // waitTimeSecond seconds have passed since the last fully successful
                        // write.
                        if ((DataAggregatedRows.Count > 0 || UploadAggregatedRows.Count > 0)
                                && (DateTime.Now - LastDBUpdate).TotalSeconds > waitTimeSecond)
                        {
                            // Each lookup list holds one values string per distinct Id, built from
                            // the first row that carries that entity. Rows with a null reference
                            // add nothing.
                            List<string> layerValues = DataAggregatedRows.Values.Union(UploadAggregatedRows.Values).Where(l => l.Layer != null).GroupBy(x => x.Layer.Id).Select(y => m_DBManager.GenerateLayersValuesString(y.First().Layer)).ToList();
                            List<string> publicProjValues = DataAggregatedRows.Values.Union(UploadAggregatedRows.Values).Where(l => l.PublicProjectLayer != null).GroupBy(x => x.PublicProjectLayer.Id).Select(y => m_DBManager.GenerateLayersValuesString(y.First().PublicProjectLayer)).ToList();
                            List<string> sitesValues = DataAggregatedRows.Values.Union(UploadAggregatedRows.Values).Where(s => s.RowSite != null).GroupBy(x => x.RowSite.Id).Select(y => m_DBManager.GenerateSitesValuesString(y.First().RowSite)).ToList();
                            // The sites of users are collected separately from row sites, so a
                            // user's site is inserted even when the row's own site differs.
                            // RowUser.Site is expected to be non-null here.
                            List<string> usersSitesValues = DataAggregatedRows.Values.Union(UploadAggregatedRows.Values).Where(s => s.RowUser != null).GroupBy(x => x.RowUser.Site.Id).Select(y => m_DBManager.GenerateSitesValuesString(y.First().RowUser.Site)).ToList();
                            List<string> groupsValues = DataAggregatedRows.Values.Union(UploadAggregatedRows.Values).Where(g => g.RowGroup != null).GroupBy(x => x.RowGroup.Id).Select(y => m_DBManager.GenerateGroupsValuesString(y.First().RowGroup)).ToList();
                            List<string> userValues = DataAggregatedRows.Values.Union(UploadAggregatedRows.Values).Where(u => u.RowUser != null).GroupBy(x => x.RowUser.Id).Select(y => m_DBManager.GenerateUsersValuesString(y.First().RowUser)).ToList();

                            //insert junctions table first
                            List<string> allLayersValues = new List<string>(layerValues);
                            allLayersValues.AddRange(publicProjValues);
                            // Lookup rows are inserted before data and upload rows. If that insert
                            // fails, both dictionaries are kept and retried on a later pass, and
                            // new requests keep merging into them.
                            bool junctionsResult = m_DBManager.InsertForeignKeysRows(sitesValues, usersSitesValues, groupsValues, userValues, allLayersValues);

                            bool dataResult = true;
                            bool uploadResult = true;
                            //insert data rows
                            if (junctionsResult && DataAggregatedRows.Count > 0)
                            {
                                List<string> sqlValuesDataRows = DataAggregatedRows.Select(x => m_DBManager.GenerateDataValuesString(TargetTableEnum.data, x.Value)).ToList();
                                dataResult = m_DBManager.InsertDataRows(sqlValuesDataRows);
                                // The dictionary is cleared only after a successful insert. On
                                // failure its totals stay and keep growing, so nothing already
                                // counted is dropped.
                                if (dataResult)//if the sql executed with no errors we clear the local dict in favoure of the new aggregation of fields in the next second
                                    DataAggregatedRows.Clear();
                            }

                            //insert upload rows
                            if (junctionsResult && UploadAggregatedRows.Count > 0)
                            {
                                // Upload rows are formatted with the data table layout. The true
                                // flag passed to InsertDataRows is what separates their insert.
                                List<string> sqlValuesUploadRows = UploadAggregatedRows.Select(x => m_DBManager.GenerateDataValuesString(TargetTableEnum.data, x.Value)).ToList();
                                uploadResult = m_DBManager.InsertDataRows(sqlValuesUploadRows, true);
                                if (uploadResult)//if the sql executed with no errors we clear the local dict in favoure of the new aggregation of fields in the next second
                                    UploadAggregatedRows.Clear();
                            }

                            // The timestamp moves only when both inserts succeed, so a partial
                            // failure retries on the very next pass instead of waiting a full
                            // interval.
                            if (dataResult && uploadResult)
                                LastDBUpdate = DateTime.Now;
                        }

                        // Together with the 20 second sleep below, each pass takes about 21
                        // seconds plus the work itself. Rows therefore reach the database at
                        // roughly the configured interval, rounded up to a whole pass.
                        Thread.Sleep(1000);
                    }

                    catch (Exception ex)
                    {
                        Logger.Error("Failed to read\\write statistics", ex);
                    }
                    try
                    {
                        // The overview is refreshed on every pass, even when nothing was written.
                        // A failure here leaves the previous Overview in place.
                        await ReadOverview();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Failed to read overview data", ex);
                    }
                    Thread.Sleep(20000);
                }
                catch (Exception)
                {
                    // DON'T KILL ME
                }
            }
        }

        private async Task ReadOverview()
        {
            Task<List<OverviewItem>> tOverviewGlobal = m_DBManager.ReadOverviewGlobal();
            Task<Dictionary<long, List<OverviewItem>>> m_OverviewPerSite = m_DBManager.ReadOverviewPerSite();
            // The global read and the per-site read run at the same time, and neither result is
            // used until both have finished.
            await Task.WhenAll(tOverviewGlobal, m_OverviewPerSite);

            OverviewResult result = new OverviewResult(tOverviewGlobal.Result, m_OverviewPerSite.Result);
            // Overview is swapped for a new object in one assignment, so readers see either the
            // old figures or the new ones, never a mix.
            Overview = result;
        }

        public static SGServiceType ParseServiceType(string serviceTypeName)
        {
            SGServiceType service;
            // The underscore-prefixed name is tried first, so it wins when both forms exist.
            // Matching ignores case. Enum.TryParse also accepts numeric strings.
            if (Enum.TryParse("_" + serviceTypeName, ignoreCase: true, out service))
            {
                return service;
            }
            if (!Enum.TryParse(serviceTypeName, ignoreCase: true, out service))
            {
                // Thrown only when neither form matches.
                throw new ReportsAPIException($"Couldn't parse the service type '{serviceTypeName}'");
            }

            return service;
        }

        #endregion private methods

        public async Task<StatisticsResult> GetReportsAsync(string searchString,
                                                            int? maxRecords,
                                                            int? skipRecords,
                                                            string sortByColumn,
                                                            bool? isOrderByDesc,
                                                            bool? includeSummary,
                                                            bool? currentSiteDataOnly,
                                                            Metadata metadata,
                                                            CatalogSite targetSite,
                                                            CatalogUser currentUser)
        {
            ExpressionDescriptor searchParsedRequest = null;
            try
            {
                SearchStringParser parser = new SearchStringParser();
                // A null or empty search means no filter. Parser errors are rethrown as
                // ReportsAPIException so callers see a single error type.
                if (!String.IsNullOrEmpty(searchString))
                {
                    searchParsedRequest = parser.Parse(searchString);
                }
            }
            catch (Exception ex)
            {
                throw new ReportsAPIException(ex.Message, ex);
            }

            return await m_DBManager.ReadReports(targetSite,
                                                 currentUser,
                                                 searchParsedRequest,
                                                 maxRecords,
                                                 skipRecords,
                                                 sortByColumn,
                                                 isOrderByDesc,
                                                 includeSummary,
                                                 currentSiteDataOnly,
                                                 metadata);
        }

        public async Task<List<AutoCompleteResult>> AutoCompleteSearch(CatalogSite targetSite,
                                                                       CatalogUser currentUser,
                                                                       string columnName,
                                                                       string searchString,
                                                                       int? maxRecords,
                                                                       int? skipRecords,
                                                                       List<long> excludeIds,
                                                                       Metadata metadata)
        {
            return await m_DBManager.AutoCompleteSearch(targetSite,
                                                        currentUser,
                                                        columnName,
                                                        searchString,
                                                        maxRecords,
                                                        skipRecords,
                                                        excludeIds,
                                                        metadata);
        }

        public async Task<StatisticsExportResult> ExportReports(string exportFolder,
                                                                string searchString,
                                                                bool? currentSiteDataOnly,
                                                                Metadata metadata,
                                                                CatalogSite targetSite,
                                                                CatalogUser currentUser)
        {
            ExpressionDescriptor searchParsedRequest = null;
            try
            {
                SearchStringParser parser = new SearchStringParser();
                if (!String.IsNullOrEmpty(searchString))
                {
                    searchParsedRequest = parser.Parse(searchString);
                }
            }
            catch (Exception ex)
            {
                throw new ReportsAPIException(ex.Message, ex);
            }

            // A new GUID names both files, so concurrent exports never share paths. The status
            // file is written before returning, which means a caller polling right away finds it.
            string exportId = Guid.NewGuid().ToString();
            string exportCsvPath = Path.Combine(exportFolder, exportId + ".csv");
            string exportStatusPath = exportCsvPath + ".status";
            await File.WriteAllTextAsync(exportStatusPath, $"{ExportStatus.Starting}");
            // The export runs in the background while the id is returned at once. The status file
            // moves from Starting to InProgress and then to Done or Failed. An exception thrown
            // while writing InProgress happens outside the try, so the task ends with the status
            // left at Starting.
            _ = Task.Run(async () =>
                {
                    await File.WriteAllTextAsync(exportStatusPath, $"{ExportStatus.InProgress}");
                    try
                    {
                        await m_DBManager.ExportReports(
                                                   exportCsvPath,
                                                   targetSite,
                                                   currentUser,
                                                   searchParsedRequest,
                                                   currentSiteDataOnly,
                                                   metadata
                                                   );
                        await File.WriteAllTextAsync(exportStatusPath, $"{ExportStatus.Done}");
                    }
                    catch (Exception ex)
                    {
                        // targetSite is dereferenced here, so a null site throws inside the catch
                        // and the status stays InProgress.
                        Logger.Error($"Failed to export system operations report", ex, targetSite.Name);
                        await File.WriteAllTextAsync(exportStatusPath, $"{ExportStatus.Failed}");
                    }
                });

            return new StatisticsExportResult()
            {
                ExportId = exportId
            };
        }
    }
}
