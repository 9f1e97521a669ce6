/*
 * Runs a background auto-scan of catalog data sources. Start sets up two timers that fire every
 * ten seconds: one drains a shared queue of data sources, and the other refreshes keep-alive
 * stamps. Each round queues every eligible data source and claims a shared task record for each
 * one whose last run is old enough or whose owner went silent. It then re-reads the record to
 * confirm this host won the claim. The winner compares a fresh layer scan with the stored layers,
 * updates layers and their accesses, and writes the task's final status. While a scan runs, its
 * task sits in m_ActiveTasks so the keep-alive timer can stamp it, which tells other servers the
 * claim is still live.
 */
using Catalog.Importer;
using Catalog.Model;
using Newtonsoft.Json;
using LanriDor;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web;

namespace Catalog.API
{
    /// <summary>
    /// Task interface
    /// </summary>
    public class CatalogTaskManager
    {
        /// <summary>
        /// start the service
        /// </summary>
        public void Start()
        {
            
            // A second call finds the execute timer already set and returns, so the timers are
            // never doubled. The same lock in Stop keeps a start and a stop from interleaving.
            lock (o_locker)
            {
                if (t_ExecuteTimer != null)
                    return;

                try
                {
                    Logger.Admin("Start Task Manager");

                    // Both timers fire at once (due time 0) and then every 10,000 ms. Callbacks
                    // run on thread-pool threads and can overlap when one runs longer than ten
                    // seconds, which the working flags in each callback guard against.
                    t_ExecuteTimer = new Timer(ExecuteDSAutoScan, null, 0, 1000 * 10);
                    t_KeepAliveTimer = new Timer(DoKeepAlive, null, 0, 1000 * 10);

                }
                catch (Exception ex)
                {
                    var message = "failed to start task manager";
                    Logger.Error(message, ex);
                    // The failure is logged and rethrown wrapped with the same message, so the
                    // caller of Start sees it.
                    throw new Exception(message, ex);
                }
            }
        }

        /// <summary>
        /// Refreshes KeepAliveAt on this server's running tasks. It returns at once while a
        /// previous call is still running, or after Stop has cleared the execute timer.
        /// </summary>
        void DoKeepAlive(object o)
        {
            if (m_KeepAliveWorking || t_ExecuteTimer==null)
                return;

            // The scan loop takes this same lock whenever it adds, removes or finalizes a task, so
            // a keep-alive write can't land between a scan's removal of its task and its Succeed
            // or Failed update.
            lock (((System.Collections.ICollection)m_ActiveTasks).SyncRoot)
            {
                try
                {
                    m_KeepAliveWorking = true;

                    // Although the timer ticks every ten seconds, stamps are written at most once
                    // per 30 seconds. With lastRunning at 0 s, the ticks at 10 s and 20 s return
                    // here and the tick at 30 s proceeds. The early return still runs the finally,
                    // which clears the flag.
                    if ((DateTime.Now - lastRunning).TotalSeconds < 30)
                        return;

                    lastRunning = DateTime.Now;

                    if (m_ActiveTasks.Count>0)
                    {
                        //update keepalive
                        var tasks = m_ActiveTasks.Values.ToList();
                        // Only Working tasks are stamped. The scan loop treats a Working task
                        // whose KeepAliveAt is more than one minute old as abandoned, so a
                        // 30-second stamp keeps this server's claim alive with margin.
                        tasks = tasks.Where(x => x.Status.Status == TaskStatusType.Working).ToList();
                        tasks.ForEach(x => x.KeepAliveAt = DateTime.UtcNow);

                        CatalogAPI.Instance.UpdateTasks(tasks);

                    }

                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed so the timer keeps ticking. The next attempt
                    // waits another 30 seconds because lastRunning was already moved.
                    Logger.Error("Failed to update (keep alive) active tasks", ex);
                }
                finally
                {
                    m_KeepAliveWorking = false;

                }

            }

        }

        /// <summary>
        /// stop the service
        /// </summary>
        public void Stop()
        {
            // Both timers are halted with Change(-1,-1) before Dispose. Nulling t_ExecuteTimer
            // also makes any later DoKeepAlive tick return early. A scan round already in progress
            // is not interrupted and keeps draining its queue.
            lock (o_locker)
            {
                if (t_ExecuteTimer != null)
                {
                    t_ExecuteTimer.Change(-1, -1);
                    t_ExecuteTimer.Dispose();
                    t_ExecuteTimer = null;

                    t_KeepAliveTimer.Change(-1, -1);
                    t_KeepAliveTimer.Dispose();
                    t_KeepAliveTimer = null;
                }
            }
        }

        /// <summary>
        /// Puts an entity at the head of the scan queue so the next drain handles it first. An
        /// entry with the same Id is moved rather than duplicated. The drain loop casts each
        /// dequeued entry to CatalogDataSource and copies its ForceScan onto the freshly loaded
        /// data source.
        /// </summary>
        public void AddAsNext(Entity entity)
        {
            lock (((System.Collections.ICollection)m_TaskObjects).SyncRoot)
            {
                var existItem = m_TaskObjects.FirstOrDefault(x => x.Id == entity.Id);
                if (existItem != null)
                {
                    m_TaskObjects.Remove(existItem);
                }

                m_TaskObjects.AddFirst(entity);
            }
        }

        /// <summary>
        /// One scan round: it fills the queue from every site's data sources, then dequeues and
        /// scans them one by one, recording each run in a shared task record.
        /// </summary>
        private void ExecuteDSAutoScan(object state)
        {
            string taskName = "DataSourceAutoScan";

            // The flag is read before taking o_TimerCheck, so an overlapping tick returns at once
            // instead of blocking a pool thread behind a long round. The lock still serializes
            // rounds if two ticks pass the check together.
            if (m_ExecuteWorking == true)
                return;

            lock (o_TimerCheck)
            {
                // ds tracks the data source being processed so the outer catch can log its site
                // name.
                CatalogDataSource ds = null;
                try
                {
                    m_ExecuteWorking = true;
                    var sites = CatalogAPI.Instance.GetSites();
                    foreach (var site in sites)
                    {
                        var datasources = CatalogAPI.Instance.GetDataSources(site);
                        lock (((System.Collections.ICollection)m_TaskObjects).SyncRoot)
                        {
                            foreach (var item in datasources)
                            {
                                if (item == null)
                                    continue;
                                // Upload-type sources are never auto-scanned. A source also needs
                                // AutoScan on, a period of at least one minute and must not be
                                // deleted.
                                if (item.DataSourceType == CatalogDataSourceType.SG_Upload)
                                    continue;
                                if (item.AutoScan == false
                                    || item.AutoScanPeriod < 1
                                    || item.IsDeleted == true)
                                    continue;

                                // Duplicates by Id are skipped, so an entry placed at the head by
                                // AddAsNext keeps its place and its ForceScan value.
                                if (!m_TaskObjects.Any(x => x.Id == item.Id))
                                {
                                    m_TaskObjects.AddLast(item);
                                }
                            }
                        }
                    }

                    // The lock is taken only to dequeue, so AddAsNext can insert while a scan
                    // runs. Entries added mid-round are handled in this same round because the
                    // count is checked on every pass.
                    while (m_TaskObjects.Count > 0)
                    {
                        CatalogDataSource cds = null;
                        lock (((System.Collections.ICollection)m_TaskObjects).SyncRoot)
                        {
                            // Count is re-checked under the lock because the loop condition read
                            // it outside.
                            if (m_TaskObjects.Count > 0)
                            {
                                cds = (CatalogDataSource)m_TaskObjects.First();
                                m_TaskObjects.RemoveFirst();
                            }
                        }

                        if (cds != null)
                        {
                            // The data source is reloaded so the scan uses stored settings, while
                            // ForceScan comes from the queued entry.
                            var datasource = CatalogAPI.Instance.GetDataSource(cds.Id);
                            datasource.ForceScan = cds.ForceScan;
                            ds = datasource;

                            // The task record is keyed by task name and data source Id, and the
                            // host fields written below let several servers settle on one scan per
                            // source.
                            var runningTask = CatalogAPI.Instance.GetTask(taskName, datasource.Id.ToString());
                            // A scan starts in four cases. No record exists. The last run ended at
                            // least AutoScanPeriod minutes ago (period 60: ended 61 minutes ago
                            // runs, 45 minutes ago waits). The record is Working but its
                            // keep-alive is missing or over a minute old. Or ForceScan is set and
                            // the record isn't a live Working run. A non-Working record with no
                            // EndAt matches none of these unless forced.
                            if (runningTask == null 
                                || (runningTask.Status.Status != TaskStatusType.Working &&  runningTask.EndAt.HasValue && (DateTime.UtcNow - runningTask.EndAt.Value.ToUniversalTime()).TotalMinutes >= datasource.AutoScanPeriod)
                                || (runningTask.Status.Status == TaskStatusType.Working && (!runningTask.KeepAliveAt.HasValue || (DateTime.UtcNow- runningTask.KeepAliveAt.Value.ToUniversalTime()).TotalMinutes > 1))
                                || datasource.ForceScan == true && (runningTask.Status.Status != TaskStatusType.Working || !runningTask.KeepAliveAt.HasValue || (DateTime.UtcNow - runningTask.KeepAliveAt.Value.ToUniversalTime()).TotalMinutes > 1)
                            )
                            {
                                // An existing record is reused and fully overwritten, so its
                                // previous host, times and status are replaced.
                                var isNewTask = runningTask == null;
                                if (isNewTask)
                                    runningTask = new SGTask();

                                runningTask.TaskName = taskName;
                                runningTask.ItemId = datasource.Id.ToString();
                                runningTask.ServerName = CatalogAPI.Instance.ServerHostName;
                                runningTask.ServerIp = CatalogAPI.Instance.ServerHostIP;
                                runningTask.StartAt = DateTime.UtcNow;
                                runningTask.EndAt = null;
                                runningTask.KeepAliveAt = DateTime.UtcNow;
                                runningTask.Status = new Catalog.Model.TaskStatus() { Status = TaskStatusType.Working };

                                if (isNewTask)
                                {
                                    CatalogAPI.Instance.AddTasks(new List<SGTask>() { runningTask });
                                }
                                else
                                {
                                    CatalogAPI.Instance.UpdateTasks(new List<SGTask>() { runningTask });
                                }

                                // The record is read back after writing. If another server wrote
                                // its own claim in between, the stored host differs and this
                                // server skips the source, leaving the scan to the other server.
                                runningTask = CatalogAPI.Instance.GetTask(taskName, datasource.Id.ToString());
                                if (runningTask.ServerIp == CatalogAPI.Instance.ServerHostIP
                                    && runningTask.ServerName == CatalogAPI.Instance.ServerHostName)
                                {
                                    //add to activetasks
                                    lock (((System.Collections.ICollection)m_ActiveTasks).SyncRoot)
                                    {
                                        // Registering the task lets DoKeepAlive stamp it while the
                                        // scan runs; the indexer branch replaces any leftover
                                        // entry for the same source.
                                        if (!m_ActiveTasks.ContainsKey(datasource.Id))
                                        {
                                            m_ActiveTasks.Add(datasource.Id, runningTask);
                                        }
                                        else
                                        {
                                            m_ActiveTasks[datasource.Id] = runningTask;
                                        }

                                    }

                                    // Errors in the modification check fall into the empty catch,
                                    // and the full scan runs.
                                    try
                                    {
                                        // A scanner source that was scanned before and isn't
                                        // forced skips the whole scan when nothing changed. Its
                                        // task record stays Working with no end time and gets no
                                        // more keep-alives, so after a minute later rounds see it
                                        // as abandoned and can claim it again.
                                        if (datasource.DataSourceType == CatalogDataSourceType.SG_Scanner && datasource.ForceScan == false && datasource.LastScanAt.HasValue)
                                        {
                                            if (!IsDirectoryModified(datasource))
                                            {
                                                lock (((System.Collections.ICollection)m_ActiveTasks).SyncRoot)
                                                {
                                                    m_ActiveTasks.Remove(datasource.Id);
                                                }
                                                continue;
                                            }

                                        }
                                    }
                                    catch (Exception)
                                    {

                                    }


                                    try
                                    {
                                        // An unreachable source throws here, sending it to the
                                        // Failed branch before any layer is compared or removed.
                                        if (CatalogAPI.Instance.CheckConnection(datasource) == false)
                                        {
                                            throw new Exception(Localization.L._("AutoScan_CannotAccessDataSource"));
                                        }


                                        // ScanLayers receives a single data source, and the first
                                        // entry's value is taken as that source's list of scanned
                                        // items.
                                        var scanList =  CatalogAPI.Instance.ScanLayers(null, new List<CatalogDataSource>() { datasource }, null, null, null, true).First().Value;
                                        

                                        List<SpatialItem> layersToRemove = new List<SpatialItem>();
                                        List<SpatialItem> layersToCleanup = new List<SpatialItem>();
                                        List<SpatialItem> layersToUpdate = new List<SpatialItem>();
                                        List<SpatialItem> layersToAdd = new List<SpatialItem>();
                                        List<LayerAccess> allAccessToAdd = new List<LayerAccess>();
                                        List<LayerAccess> allAccessToRemove = new List<LayerAccess>();

                                        var isSuperAdmin = CatalogAPI.Instance.GetDataSourceDefaultOwner(datasource)?.Owner.Permission.GetPermissionType() == UserPermissionType.SuperAdmin;

                                        // Soft-deleted layers of the source are loaded once and
                                        // matched below by relative path.
                                        var deletedLayers = CatalogAPI.Instance.GetDeletedLayers(datasource);
                                        foreach (var si  in scanList)
                                        {
                                            var layer = CatalogAPI.Instance.GetLayer(datasource.Id, si.RelativePath, si.LayerName);
                                            // A scanned item with no stored layer is added. Any
                                            // soft-deleted layers at the same relative path go to
                                            // the cleanup list, which is passed to RemoveLayers
                                            // with true. FindAll returns an empty list when none
                                            // match, so nothing is added then.
                                            if (layer == null)
                                            {
                                                //new layer add
                                                layersToAdd.Add(si);
                                                var existitem = deletedLayers.FindAll(x => x.RelativePath == si.RelativePath);
                                                if (existitem != null)
                                                    layersToCleanup.AddRange(existitem);
                                            }
                                            else
                                            {
                                                // Only items that GetItemStatus reports as Update
                                                // are changed. Each gets refreshed data, a new
                                                // modified time and a new GuidId.
                                                var status = CatalogAPI.GetItemStatus(si, layer);
                                                if (status == ItemStatus.Update)
                                                {
                                                    //update
                                                    layer.UpdateData(si, (fullPath) => CatalogAPI.GetMptInfo(fullPath));
                                                    layer.LayerModifiedAt = DateTime.UtcNow;
                                                    layer.GuidId = Guid.NewGuid();
                                                    layersToUpdate.Add(layer);
                                                }

                                            }
                                        }

                                        // Any stored layer without a scanned item of the same name
                                        // and relative path is removed. The match ignores case and
                                        // treats null as empty, so "A.tif" and "a.tif" count as
                                        // the same layer.
                                        foreach (var item in CatalogAPI.Instance.GetLayers(datasource.Site, datasource))
                                        {
                                            var exist = scanList.Exists(x =>
                                            (item.LayerName ?? "").ToLower() == (x.LayerName ?? "").ToLower()
                                            &&
                                            (item.RelativePath ?? "").ToLower() == (x.RelativePath ?? "").ToLower());

                                            if (!exist)
                                            {
                                                layersToRemove.Add(item);
                                            }
                                        }

                                        var importParams = new ImportDefaultParams();
                                        // New and updated layers take the source's last publish
                                        // levels, or All when none were recorded. The owner Id
                                        // falls back to 0 when the source has no default owner.
                                        importParams.PublishLevelRead = datasource.LastReadLevel?.GetPublishLevelType() ?? PublishLevelType.All;
                                        importParams.PublishLevelWrite = datasource.LastWriteLevel?.GetPublishLevelType() ?? PublishLevelType.All;

                                        importParams.OwnerID = CatalogAPI.Instance.GetDataSourceDefaultOwner(datasource)?.Owner.Id ?? 0;

                                        if (importParams != null)
                                        {
                                            foreach (var item in layersToUpdate)
                                            {
                                                item.PublishLevelRead.SetType(importParams.PublishLevelRead);
                                                item.PublishLevelWrite.SetType(importParams.PublishLevelWrite);
                                            }

                                            // Accesses are worked out for updated and added layers
                                            // together. The two access lists go in empty and are
                                            // then passed to the removal and addition calls below.
                                            CatalogAPI.Instance.HandleAccesses(layersToUpdate.Union(layersToAdd).ToList(),
                                                isSuperAdmin,
                                                datasource.LastReadSelectedEntities,
                                                datasource.LastWriteSelectedEntities, allAccessToAdd, allAccessToRemove);
                                        }

                                        // The async access calls are waited on synchronously
                                        // because the timer callback is synchronous. Access
                                        // removals run first, and access additions run last, after
                                        // ImportLayers.
                                        CatalogAPI.Instance.RemoveLayersAccessesAsync(allAccessToRemove).GetAwaiter().GetResult();

                                        // Layers missing from the scan are removed with false, and
                                        // the soft-deleted leftovers of re-added paths with true;
                                        // both happen before updates and imports.
                                        CatalogAPI.Instance.RemoveLayers(layersToRemove, false);
                                        CatalogAPI.Instance.RemoveLayers(layersToCleanup, true);
                                        CatalogAPI.Instance.UpdateLayers(layersToUpdate, true);

                                        CatalogAPI.Instance.ImportLayers(layersToAdd, datasource, null, importParams, new Func<string, string>((fullPath) => CatalogAPI.GetMptInfo(fullPath)));

                                        CatalogAPI.Instance.AddLayersAccessesAsync(allAccessToAdd).GetAwaiter().GetResult();

                                        lock (((System.Collections.ICollection)m_ActiveTasks).SyncRoot)
                                        {
                                            if (m_ActiveTasks.ContainsKey(datasource.Id))
                                            {
                                                m_ActiveTasks.Remove(datasource.Id);
                                            }

                                            // The final status is written under the same lock as
                                            // DoKeepAlive, after the task has left m_ActiveTasks,
                                            // so no keep-alive stamp can follow it.
                                            runningTask.Status.Status = TaskStatusType.Succeed;
                                            runningTask.EndAt = DateTime.UtcNow;
                                            CatalogAPI.Instance.UpdateTasks(new List<SGTask>() { runningTask });
                                        }

                                        // The audit entry is written only when layers were
                                        // updated, added or removed; cleaning up soft-deleted
                                        // layers alone doesn't count.
                                        if (layersToUpdate.Count > 0 || layersToAdd.Count > 0 || layersToRemove.Count > 0)
                                        {
                                            CatalogUser auditoperator = CatalogAPI.Instance.GetDataSourceDefaultOwner(datasource)?.Owner;
                                            string auditdetail = string.Format("Auto-scan for data source {0}({1}) succeeded: {2} layers updated, {3} layers added, {4} layers deleted.",
                                                datasource.Name,
                                                datasource.Id,
                                                layersToUpdate.Count,
                                                layersToAdd.Count,
                                                layersToRemove.Count);

                                            Logger.InfoWithOperator(auditdetail, auditoperator?.Id, auditoperator?._Group?.Id, auditoperator?.Site?.Id, datasource?.Site?.Name, auditdetail, OperationTypeEnum.Admin, OperationEnum.ScanDataSource);
                                        }

                                        // LastScanAt is left alone only when nothing changed, a
                                        // previous scan time exists and the scan wasn't forced.
                                        // Otherwise it is stamped and ForceScan cleared, so a
                                        // first scan with no changes still records its time and a
                                        // forced scan always clears the flag.
                                        if (layersToUpdate.Count == 0 && layersToAdd.Count == 0 && layersToRemove.Count == 0 && datasource.LastScanAt.HasValue && datasource.ForceScan == false)
                                        {

                                        }
                                        else
                                        {
                                            datasource.LastScanAt = DateTime.UtcNow;
                                            datasource.ForceScan = false;
                                            CatalogAPI.Instance.UpdateDataSource(new List<CatalogDataSource> { datasource });
                                        }


                                    }
                                    catch (Exception ex)
                                    {
                                        // Errors from the connection check or any layer step end
                                        // here. The task is marked Failed with an end time, so its
                                        // next run waits a full AutoScanPeriod unless forced.
                                        Logger.Error(string.Format(Localization.L._("AutoScan_UnableToScan"), datasource.Name, datasource.Id), ex, datasource?.Site?.Name);


                                        // A failed scan leaves LastScanAt where it was, so the
                                        // next round still sees the changes made since then.
                                        CatalogAPI.Instance.UpdateDataSource(new List<CatalogDataSource> { datasource });
                                        lock (((System.Collections.ICollection)m_ActiveTasks).SyncRoot)
                                        {
                                            if (m_ActiveTasks.ContainsKey(datasource.Id))
                                            {
                                                m_ActiveTasks.Remove(datasource.Id);
                                            }


                                            runningTask.Status.Status = TaskStatusType.Failed;
                                            runningTask.EndAt = DateTime.UtcNow;
                                            CatalogAPI.Instance.UpdateTasks(new List<SGTask>() { runningTask });
                                        }
                                    }

                                    finally
                                    {
                                        // Removes the entry on both the success and failure paths,
                                        // even when the catch itself throws, so DoKeepAlive stops
                                        // stamping a scan that has ended.
                                        lock (((System.Collections.ICollection)m_ActiveTasks).SyncRoot)
                                        {
                                            if (m_ActiveTasks.ContainsKey(datasource.Id))
                                            {
                                                m_ActiveTasks.Remove(datasource.Id);
                                            }
                                        }
                                    }


                                }

                            }
                        }
                    }





                }
                catch (Exception ex)
                {
                    // An exception reaching here ends the whole round. Entries not yet dequeued
                    // stay in m_TaskObjects for the next tick, while the current one has already
                    // been removed.
                    Logger.Error("Unable to run auto scan", ex, ds?.Site?.Name);
                }
                finally
                {
                    ds = null;
                    // Clearing the flag lets the next tick start a new round.
                    m_ExecuteWorking = false;

                }

            }

        }

        /// <summary>
        /// Reports whether a scanner source may have changed since LastScanAt, which must have a
        /// value. Checks run in order, stopping at the first hit: the root directory's write time,
        /// then each file's creation, write or access time, then the stored layers. Enumeration
        /// throws if ConnPath doesn't exist.
        /// </summary>
        static bool IsDirectoryModified(CatalogDataSource ds)
        {
            var lastScanAt = ds.LastScanAt.Value;
            // Both sides are UTC. ToUniversalTime treats an unspecified or local LastScanAt as
            // local time and leaves a UTC one unchanged.
            var ret = System.IO.Directory.GetLastWriteTimeUtc(ds.ConnPath) > lastScanAt.ToUniversalTime();
            if (!ret)
            {
                foreach (var fullpath in System.IO.Directory.EnumerateFiles(ds.ConnPath, "*", System.IO.SearchOption.AllDirectories))
                {
                    // Any one of the three times being newer counts, so a file that was only read
                    // since the last scan also triggers a rescan.
                    if (System.IO.File.GetCreationTimeUtc(fullpath) > lastScanAt.ToUniversalTime()
                        || System.IO.File.GetLastWriteTimeUtc(fullpath) > lastScanAt.ToUniversalTime()
                        || System.IO.File.GetLastAccessTimeUtc(fullpath) > lastScanAt.ToUniversalTime()
                        )
                    {
                        ret = true;
                        break;
                    }
                }

            }

            if (!ret)
            {
                // Counts as modified when a deleted layer's file is absent from disk, or a
                // non-deleted layer's file is present. A source with no stored layers adds nothing
                // here.
                ret = CatalogAPI.Instance.GetLayers(null, ds).Any(x => {
                    if (x.IsDeleted == true)
                    {
                        if (System.IO.File.Exists(x.GetFullPath()))
                            return false;

                        return true;
                    }
                    else
                    {
                        if (System.IO.File.Exists(x.GetFullPath()))
                            return true;

                        return false;
                    }
                });
            }

            return ret;
        }

        /// <summary>
        /// Timers, locks and flags are static, so all instances share one pair of timers and one
        /// scan round at a time, while lastRunning belongs to each instance.
        /// </summary>
        private static System.Threading.Timer t_ExecuteTimer = null;
        private static System.Threading.Timer t_KeepAliveTimer = null;
        private static object o_locker = new object();
        private static object o_TimerCheck = new object();

        /// <summary>
        /// Re-entry guards for the two callbacks; each is set inside its callback and cleared in
        /// its finally.
        /// </summary>
        private static bool m_ExecuteWorking = false;
        private static bool m_KeepAliveWorking = false;

        /// <summary>
        /// Tasks this server has claimed and is scanning, keyed by data source Id; DoKeepAlive
        /// stamps the Working ones. Guarded by its ICollection SyncRoot.
        /// </summary>
        static Dictionary<long, SGTask> m_ActiveTasks = new Dictionary<long, SGTask>();
        /// <summary>
        /// Scan queue shared by ExecuteDSAutoScan and AddAsNext: periodic sources are appended at
        /// the tail, priority ones inserted at the head. Guarded by its SyncRoot.
        /// </summary>
        static LinkedList<Entity> m_TaskObjects = new LinkedList<Entity>();

        /// <summary>
        /// Set at construction, so the first keep-alive write happens about 30 seconds after the
        /// instance is created.
        /// </summary>
        DateTime lastRunning = DateTime.Now;
        

    }

}
