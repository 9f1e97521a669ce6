/*
 * Keeps a keyed in-memory cache whose values subclasses load, plus a background loop that
 * refreshes and evicts entries. The indexer and Get serve hits from _Objects, load misses through
 * LoadObject or LoadObjects, and start the loop on first use. Each writer copies _Objects under
 * _ObjectsLock, changes the copy and swaps the reference in, so readers can skip the lock and
 * still see a complete dictionary. Added, updated and deleted notifications are raised on
 * thread-pool tasks after the swap, so overrides run alongside callers and each other.
 */
namespace LanriDor.ObjectsManager
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public abstract class ObjectsManagerBase<TKey, TValue>
    {
        #region Private
        /// <summary>
        /// _UpdatederLock only serialises starting the loop, while _ObjectsLock serialises the
        /// copy-and-swap writers.
        /// </summary>
        private static readonly object _UpdatederLock = new object();
        private static readonly object _ObjectsLock = new object();
        private bool _IsUpdaterRunning = false;
        /// <summary>
        /// The loop checks this flag at the top of each pass, and only the finalizer sets it.
        /// </summary>
        private bool _StopUpdater = false;
        #endregion

        #region Protected
        /// <summary>
        /// Each value is wrapped in ObjectBase so the entry carries its access and refresh times.
        /// </summary>
        protected Dictionary<TKey, ObjectBase<TValue>> _Objects = new Dictionary<TKey, ObjectBase<TValue>>();

        /// <summary>
        /// The indexer calls this on a miss, and a null return means not found, so nothing is
        /// cached.
        /// </summary>
        protected virtual TValue LoadObject(TKey key)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Get and the refresh loop call this. Keys missing from its result count as gone, and the
        /// loop catches any exception it throws.
        /// </summary>
        protected virtual Dictionary<TKey, TValue> LoadObjects(List<TKey> keys)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// These hooks do nothing by default and are only ever invoked through Task.Run, never on
        /// the caller's thread.
        /// </summary>
        protected virtual void OnObjectsAdded(List<TValue> addedObjects) { }

        protected virtual void OnObjectsUpdated(List<ObjectUpdate<TValue>> objectUpdates) { }

        protected virtual void OnObjectsDeleted(List<TValue> deletedObjects) { }

        public virtual List<TValue> GetAll()
        {
            throw new NotImplementedException();
        }
        #endregion

        #region Destructors
        /// <summary>
        /// Setting the flag ends the loop when it next checks it, after its current sleep.
        /// </summary>
        ~ObjectsManagerBase()
        {
            _StopUpdater = true;
        }
        #endregion

        #region Public
        public TValue this[TKey key]
        {
            get
            {
                // Starting the loop here means a manager that is never read never runs it.
                InitUpdater();

                // GetObject also renews the entry's access time, which keeps it from eviction. A
                // cached null counts as a miss and triggers a reload.
                TValue obj = GetObject(key);
                if(obj != null)
                    return obj;

                obj = LoadObject(key);

                // A null from the loader is returned without caching, so a missing key is looked
                // up again on every access.
                if (obj == null)
                    return default(TValue);

                AddObject(key, obj);

                return obj;
            }
        }

        /// <summary>
        /// Example: for ids [a, b, c] with only a cached, results starts as {a} and keysForLoad as
        /// [b, c]. If LoadObjects returns {b}, the answer is {a, b} and c is simply absent.
        /// LoadObjects is called even when keysForLoad is empty.
        /// </summary>
        public Dictionary<TKey, TValue> Get(List<TKey> ids)
        {
            InitUpdater();

            Dictionary<TKey, TValue> results = new Dictionary<TKey, TValue>();
            List<TKey> keysForLoad = new List<TKey>();

            TValue obj;

            foreach (TKey key in ids)
            {
                obj = GetObject(key);

                if(obj != null)
                {
                    // If a cached key appears twice in ids, this Add throws ArgumentException.
                    results.Add(key, obj);
                }
                else
                {
                    keysForLoad.Add(key);
                }
            }

            Dictionary<TKey, TValue> dict = LoadObjects(keysForLoad);

            if (dict == null || dict.Count == 0)
                return results;

            // Every loaded key is cached, including any the loader returned without being asked
            // for it.
            AddObjects(dict);

            foreach (KeyValuePair<TKey, TValue> kvp in dict)
            {
                // Overwriting covers a loaded key that is already in results from the cache.
                if (results.ContainsKey(kvp.Key))
                    results[kvp.Key] = kvp.Value;
                else
                    results.Add(kvp.Key, kvp.Value);
            }

            return results;
        }
        #endregion

        #region Private
        private void InitUpdater()
        {
            // The unlocked check keeps the usual path lock-free. The second check inside the lock
            // stops two first callers from starting two loops.
            if (_IsUpdaterRunning)
                return;

            lock (_UpdatederLock)
            {
                if (_IsUpdaterRunning)
                    return;

                Task.Run(() =>
                {
                    // Each pass snapshots the cache and picks entries to drop and reload. It
                    // reloads outside the lock, applies the changes to a fresh copy under the
                    // lock, notifies, then sleeps five seconds.
                    while (true)
                    {
                        if (_StopUpdater)
                            break;

                        // Entries not read for more than 60 seconds are dropped with no deleted
                        // notification. At most 100 of the rest are reloaded per pass, least
                        // recently refreshed first, with ties going to the least recently read.
                        // With 250 live entries, each one is reloaded about every third pass,
                        // roughly every 15 seconds plus load time.
                        List<TKey> keysForClean = new List<TKey>();
                        Dictionary<TKey, TValue> objectsForUpdate = new Dictionary<TKey, TValue>();

                        List<TValue> objectsForDeletedEvent = new List<TValue>();
                        List<ObjectUpdate<TValue>> objectsForUpdatedEvent = new List<ObjectUpdate<TValue>>();

                        //get cur objects
                        Dictionary<TKey, ObjectBase<TValue>> curObjects = new Dictionary<TKey, ObjectBase<TValue>>(_Objects);

                        //clean objects
                        keysForClean.AddRange(curObjects.Where(x => (DateTime.UtcNow - x.Value.LastAccessUtc).TotalSeconds > 60).Select(y => y.Key));

                        //get objects
                        var objectsForUpdate2 = curObjects.Where(x => (DateTime.UtcNow - x.Value.LastAccessUtc).TotalSeconds <= 60).OrderBy(y => y.Value.LastRefreshedUtc).ThenBy(y => y.Value.LastAccessUtc).Take(100).ToDictionary(y => y.Key, z => z.Value.ObjectValue);
                        Dictionary<TKey, TValue> objectsForUpdate3 = new Dictionary<TKey, TValue>();

                        //refresh objects
                        try
                        {
                            // A throwing loader, including the default NotImplementedException,
                            // only makes this pass skip its refreshes.
                            objectsForUpdate3 = LoadObjects(objectsForUpdate2.Keys.ToList());
                        }
                        catch (Exception)
                        {
                            objectsForUpdate3 = null;
                        }

                        // A failed or null load refreshes and deletes nothing on this pass.
                        if (objectsForUpdate3 == null)
                            objectsForUpdate2.Clear();

                        // Aged-out keys already in keysForClean are removed even when the load
                        // failed. A requested key the loader leaves out is dropped and reported
                        // deleted with its old value.
                        foreach (KeyValuePair<TKey, TValue> kvp in objectsForUpdate2)
                        {
                            if (objectsForUpdate3.ContainsKey(kvp.Key))
                                objectsForUpdate.Add(kvp.Key, objectsForUpdate3[kvp.Key]);
                            else
                            {
                                keysForClean.Add(kvp.Key);
                                objectsForDeletedEvent.Add(kvp.Value);
                            }
                        }

                        lock (_ObjectsLock)
                        {
                            // Recopying under the lock keeps entries that other threads added
                            // while the load ran. Publishing the first snapshot would discard
                            // them.
                            curObjects = new Dictionary<TKey, ObjectBase<TValue>>(_Objects);

                            //clean objects
                            foreach (TKey key in keysForClean)
                            {
                                if (curObjects.ContainsKey(key))
                                    curObjects.Remove(key);
                            }

                            //update objects
                            foreach (KeyValuePair<TKey, TValue> kvp in objectsForUpdate)
                            {
                                if (curObjects.ContainsKey(kvp.Key))
                                {
                                    // The old value is captured before UpdateObject overwrites it,
                                    // because the same ObjectBase is shared with the previous
                                    // dictionary.
                                    objectsForUpdatedEvent.Add(new ObjectUpdate<TValue>(curObjects[kvp.Key].ObjectValue, kvp.Value));
                                    curObjects[kvp.Key].UpdateObject(kvp.Value);
                                }
                            }

                            _Objects = curObjects;
                        }

                        // The two notifications are queued separately, so their order is not
                        // fixed. Both run even when their lists are empty.
                        Task.Run(() =>
                        {
                            OnObjectsDeleted(objectsForDeletedEvent);
                        });

                        Task.Run(() =>
                        {
                            OnObjectsUpdated(objectsForUpdatedEvent);
                        });

                        //sleep
                        Thread.Sleep(5000);
                    }
                });

                // This is set inside the lock after the task is queued, so a caller that waited on
                // the lock sees it and returns.
                _IsUpdaterRunning = true;
            }
        }

        public bool IsKeyExist(TKey key)
        {
            // Dictionary.ContainsKey throws on a null key, hence the early false. Unlike the
            // indexer, this neither loads nor renews the access time.
            if (key is null)
                return false;

            return _Objects.ContainsKey(key);
        }

        private TValue GetObject(TKey key)
        {
            // No lock is taken here, because writers never change a published dictionary and only
            // replace the reference.
            if (_Objects.TryGetValue(key, out ObjectBase<TValue> obj))
            {
                obj.UpdateLastAccess();

                return obj.ObjectValue;
            }

            return default(TValue);
        }

        private void AddObject(TKey key, TValue obj)
        {
            lock (_ObjectsLock)
            {
                // An existing entry keeps its access time and only gets the new value and refresh
                // time. OnObjectsAdded is raised in both cases.
                Dictionary<TKey, ObjectBase<TValue>> updatedObjects = new Dictionary<TKey, ObjectBase<TValue>>(_Objects);

                if (updatedObjects.ContainsKey(key))
                {
                    updatedObjects[key].UpdateObject(obj);
                }
                else
                {
                    updatedObjects.Add(key, new ObjectBase<TValue>(obj));
                }

                _Objects = updatedObjects;
            }

            Task.Run(() =>
            {
                OnObjectsAdded(new List<TValue>() { obj });
            });
        }

        /// <summary>
        /// Merges a batch the same way AddObject merges one value, with one copy and one
        /// notification for the whole batch.
        /// </summary>
        private void AddObjects(Dictionary<TKey, TValue> objDictionary)
        {
            //get cur objects
            Dictionary<TKey, ObjectBase<TValue>> newObjectsDict = new Dictionary<TKey, ObjectBase<TValue>>(_Objects);

            lock (_ObjectsLock)
            {
                //join
                foreach (TKey key in objDictionary.Keys)
                {
                    if (newObjectsDict.ContainsKey(key))
                    {
                        newObjectsDict[key].UpdateObject(objDictionary[key]);
                    }
                    else
                    {
                        newObjectsDict.Add(key, new ObjectBase<TValue>(objDictionary[key]));
                    }
                }

                _Objects = newObjectsDict;
            }

            Task.Run(() =>
            {
                // Raises the added notification only for the objects in objDictionary.
                OnObjectsAdded(objDictionary.Values.ToList());
            });
        }
        #endregion
    }
}
