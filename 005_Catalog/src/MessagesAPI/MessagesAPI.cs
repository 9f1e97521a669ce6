/*
 * Accepts messages from the rest of the application and queues them in memory, then writes them to
 * the database in batches from a background loop. It also serves reads, lookups, deletions and CSV
 * exports through one shared instance. Instance creates the DBManager, tests the connection and
 * starts the loop before caching itself. AddMessage only enqueues under a lock; the loop swaps the
 * queue out under the same lock, inserts lookup rows for sites, groups, users and enum values,
 * then inserts the messages. Searches parse an optional search string into a filter before
 * delegating, and exports run in the background while a status file tracks them.
 */
using Catalog.API.Utilities;
using Catalog.Model;
using Catalog.StatisticsAPI;
using LanriDor;
using IxvaTo.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Catalog.MessagesAPI
{
    public class MessagesAPI
    {
        #region Architecture

        private DBManager m_DBManager;

        private static MessagesAPI _Instance = null;

        private MessagesAPI()
        {
        }

        /// <summary>
        /// Uses double-checked locking. The first check skips the lock once the instance is cached;
        /// the second, inside the lock, stops two threads that both saw null from building two
        /// instances.
        /// </summary>
        public static MessagesAPI Instance
        {
            get
            {
                if (_Instance != null)
                {
                    return _Instance;
                }

                lock (m_InstanceLocker)
                {
                    if (_Instance != null)
                    {
                        return _Instance;
                    }

                    Logger.Debug("Init: MessagesAPI.Instance started");

                    MessagesAPI instance = null;
                    try
                    {
                        instance = new MessagesAPI();

                        instance.m_DBManager = new DBManager();
                        // The connection test runs before the scanner starts and before caching,
                        // so a failed test leaves no loop running and no cached instance.
                        instance.m_DBManager.TestDBConnect();
                        instance.InitJobScanner();
                        _Instance = instance;
                    }
                    catch (Exception e)
                    {
                        // A failure is logged here and not rethrown. Whatever was built, possibly
                        // null, is returned but not cached, so a later call tries to connect again.
                        Logger.Error($"Failed to connect messages db", e);
                    }

                    return instance;
                }
            }
        }

        private void InitJobScanner()
        {
            // The loop never exits. Its Task is kept in m_JobScanner and nothing waits on it; each
            // pass handles one batch and then sleeps.
            m_JobScanner = Task.Run(async () =>
                {
                    while (true)
                    {
                        Queue<MessageInputRow> jobsToWrite = null;
                        try
                        {
                            // An empty queue skips straight to the sleep, so an idle service makes
                            // no database calls.
                            if (m_JobsQueue.Count > 0)
                            {
                                // The whole queue is swapped under o_Locker rather than dequeued
                                // item by item. AddMessage can then keep enqueuing into the fresh
                                // queue while this batch is written outside the lock.
                                lock (o_Locker)
                                {
                                    jobsToWrite = m_JobsQueue;
                                    m_JobsQueue = new Queue<MessageInputRow>();
                                }

                                var rows = jobsToWrite.ToList();

                                // Lookup rows are deduplicated by Id within the batch, keeping the
                                // first row's object. For example, ten messages for site 5 and two
                                // for site 7 yield two value strings. Rows whose object is null
                                // contribute nothing.
                                var targetSitesDistinct = rows.Where(s => s.TargetSite != null).GroupBy(x => x.TargetSite.Id).Select(y => m_DBManager.GenerateTargetSitesValuesString(y.First().TargetSite)).ToList();

                                var operatorSitesDistinct = rows.Where(s => s.OperatorSite != null).GroupBy(x => x.OperatorSite.Id).Select(y => m_DBManager.GenerateOperatorSitesValuesString(y.First().OperatorSite)).ToList();

                                var operatorGroupsDistinct = rows.Where(g => g.OperatorGroup != null).GroupBy(x => x.OperatorGroup.Id).Select(y => m_DBManager.GenerateOperatorGroupsValuesString(y.First().OperatorGroup)).ToList();

                                var operatorUsersDistinct = rows.Where(u => u.OperatorUser != null).GroupBy(x => x.OperatorUser.Id).Select(y => m_DBManager.GenerateOperatorUsersValuesString(y.First().OperatorUser)).ToList();
                                
                                var operationTypesValues = new List<string>();
                                var operationsValues = new List<string>();
                                // The enum lookup tables are sent with each batch until one lookup
                                // insert succeeds; every later batch passes empty lists.
                                if (!operationsEnumsInserted)
                                {
                                    operationTypesValues = Enum.GetValues(typeof(OperationTypeEnum)).Cast<OperationTypeEnum>().Select(x => m_DBManager.GenerateOperationTypesValuesString(x)).ToList();
                                    operationsValues = Enum.GetValues(typeof(OperationEnum)).Cast<OperationEnum>().Select(x => m_DBManager.GenerateOperationsValuesString(x)).ToList();
                                }

                                // Lookup rows go in first, ahead of the message rows that refer to
                                // them. If this call reports failure, the swapped-out batch is
                                // neither written nor requeued.
                                var succeeded = m_DBManager.InsertForeignKeysRows(targetSitesDistinct, operatorSitesDistinct, operatorGroupsDistinct, operatorUsersDistinct, operationTypesValues, operationsValues);
                                if (succeeded)
                                {
                                    // The flag is set after the first successful lookup insert,
                                    // whether or not the message insert that follows succeeds.
                                    operationsEnumsInserted = true;
                                    var dataValuesStrings = rows.Select(x => m_DBManager.GenerateDataValuesString(x)).ToList();

                                    m_DBManager.InsertDataRows(dataValuesStrings);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Any exception is logged and the loop continues; the batch being
                            // handled when it was thrown is not retried.
                            Logger.Admin($"Failed to read\\write messages", e);
                        }

                        // Batches form at most about every two seconds plus write time. Messages
                        // queued in between wait for the next pass.
                        System.Threading.Thread.Sleep(2000);
                    }
                }
            );
        }

        /// <summary>
        /// The operator site and group are taken from the user, so a null user gives null operator
        /// fields; the date defaults to the current UTC time. Failures are logged and swallowed, so
        /// this never throws to the caller. A message reaches the database only on a later scanner
        /// pass.
        /// </summary>
        public void AddMessage(
            MessageLevel severity, 
            string messageTitle, 
            string message, 
            OperationTypeEnum operationType, 
            OperationEnum operation, 
            CatalogSite targetSite,
            CatalogUser operatorUser,
            DateTime? customCreationTime = null)
        {
            try
            {
                MessageInputRow row = new MessageInputRow
                {
                    Date = customCreationTime ?? DateTime.UtcNow,
                    TargetSite = targetSite,
                    OperatorSite = operatorUser?.Site,
                    OperatorGroup = operatorUser?._Group,
                    OperatorUser = operatorUser,
                    Severity = severity,
                    OperationType = operationType,
                    Operation = operation,
                    ServerName = CatalogAPI.Instance.ServerHostName,
                    ServerIP = CatalogAPI.Instance.ServerHostIP,
                    MessageTitle = messageTitle,
                    Message = message
                };
                AddData(row);
            }
            catch (Exception e)
            {
                Logger.Admin($"Failed to write statistics", e);
            }
        }
        
        /// <summary>
        /// Takes o_Locker, the same lock the scanner holds for its swap, so a row always lands
        /// either in the batch being taken or in the fresh queue.
        /// </summary>
        private void AddData(MessageInputRow row)
        {
            lock (o_Locker)
            {
                m_JobsQueue.Enqueue(row);
            }
        }

        /// <summary>
        /// A null site passes a null id to DBManager.RemoveMessages. Errors are logged, with the
        /// site name and id when a site is given, and are not rethrown.
        /// </summary>
        public void RemoveMessages(CatalogSite? site)
        {
            try
            {
                m_DBManager.RemoveMessages(site?.Id);
            }
            catch (Exception e)
            {
                Logger.Admin($"Failed to delete messages from db" + (site == null ? "" : $" (site id: {site.Name} ({site.Id})"), e);
            }
        }

        /// <summary>
        /// A null or empty search string leaves the filter null. Parser errors are wrapped in
        /// ReportsAPIException with the same message, while errors from the database read propagate
        /// unchanged.
        /// </summary>
        public async Task<MessagesResult> GetMessagesAsync(
            string searchString,
            int? maxRecords,
            int? skipRecords,
            string sortByColumn,
            bool? isOrderByDesc,
            bool? includeSummary,
            bool? currentSiteDataOnly,
            Metadata? metadata = null,
            CatalogSite targetSite = null,
            CatalogUser currentUser = null)
        {
            ExpressionDescriptor nodes = null;
            try
            {
                SearchStringParser parser = new SearchStringParser();
                if (!String.IsNullOrEmpty(searchString))
                {
                    nodes = parser.Parse(searchString);
                }
            }
            catch (Exception e)
            {
                throw new ReportsAPIException(e.Message, e);
            }

            return await m_DBManager.ReadMessagesAsync(targetSite, currentUser, nodes, maxRecords, skipRecords, sortByColumn, isOrderByDesc, includeSummary, currentSiteDataOnly, metadata);
        }

        public async Task<SingleMessageResult> GetSingleMessageAsync(CatalogSite targetSite, CatalogUser currentUser, long id)
        {
            // The filter is a single node: id equal to the requested id.
            ExpressionDescriptor nodes = new ExpressionDescriptor {FieldName = "id", ComparisonOperator = "=", FieldValue = id };
            return await m_DBManager.ReadSingleMessageAsync(targetSite, currentUser, nodes);

        }

        public async Task<List<AutoCompleteResult>> AutoCompleteSearch(CatalogSite targetSite, CatalogUser currentUser, string columnName, string searchString, int? maxRecords, int? skipRecords, List<long> excludeIds, Metadata metadata)
        {
            return await m_DBManager.AutoCompleteSearch(targetSite, currentUser, columnName, searchString, maxRecords, skipRecords, excludeIds, metadata);
        }

        /// <summary>
        /// Returns once the status file reads Starting and the background task has been launched,
        /// before any rows are written. Callers follow progress in the &lt;exportId&gt;.csv.status
        /// file beside the CSV in exportFolder.
        /// </summary>
        public async Task<MessagesExportResult> ExportMessages(string exportFolder, string searchString, bool? currentSiteDataOnly, Metadata? metadata, CatalogSite? targetSite, CatalogUser? currentUser)
        {
            ExpressionDescriptor nodes = null;
            try
            {
                SearchStringParser parser = new SearchStringParser();
                if (!String.IsNullOrEmpty(searchString))
                {
                    nodes = parser.Parse(searchString);
                }
            }
            catch (Exception e)
            {
                throw new ReportsAPIException(e.Message, e);
            }

            var exportId = Guid.NewGuid().ToString();
            var exportCsvPath = Path.Combine(exportFolder, $"{exportId}.csv");
            var exportStatusPath = exportCsvPath + ".status";
            // Written before returning, so a status file already exists for the returned id even
            // before the background task runs.
            await File.WriteAllTextAsync(exportStatusPath, $"{ExportStatus.Starting}");

            // The task is discarded, so its outcome is visible only through the status file. That
            // file moves to InProgress, then to Done, or to Failed when the export throws.
            _ = Task.Run(
                async () =>
                {
                    await File.WriteAllTextAsync(exportStatusPath, $"{ExportStatus.InProgress}");
                    try
                    {
                        await m_DBManager.ExportMessages(exportCsvPath, targetSite, currentUser, nodes, currentSiteDataOnly, metadata);
                        await File.WriteAllTextAsync(exportStatusPath, $"{ExportStatus.Done}");
                    }
                    catch (Exception e)
                    {
                        Logger.Error($"Failed to export statistics report", e, targetSite?.Name);
                        await File.WriteAllTextAsync(exportStatusPath, $"{ExportStatus.Failed}");
                    }
                }
            );

            return new MessagesExportResult { ExportId = exportId };
        }

        /// <summary>
        /// Delegates to DBManager without catching errors.
        /// </summary>
        public async Task SetLastSeenId(CatalogUser targetUser, long lastSeenId) => await m_DBManager.SetLastSeenId(targetUser, lastSeenId);

        #endregion

        #region Data Members

        /// <summary>
        /// Holds the scanner loop's task.
        /// </summary>
        static Task m_JobScanner = null;

        /// <summary>
        /// Replaced rather than cleared for each batch. Enqueuing and swapping both happen under
        /// o_Locker.
        /// </summary>
        static Queue<MessageInputRow> m_JobsQueue = new Queue<MessageInputRow>();

        // used for locking m_Instance initialization
        private static object m_InstanceLocker = new Object();

        // used for m_JobsQueue locking
        private static object o_Locker = new Object();

        /// <summary>
        /// A process-wide flag: once it is true, batches stop sending operation type and operation
        /// lookup values.
        /// </summary>
        private static bool operationsEnumsInserted = false;

        #endregion
    }
}
