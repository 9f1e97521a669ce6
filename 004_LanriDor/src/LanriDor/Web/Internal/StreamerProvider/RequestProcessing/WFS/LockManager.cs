/*
 * Keeps exclusive layer locks as files in the serialization directory, one "<layerName>.lock" file
 * per layer holding the XML-serialized Lock. The file system decides whether a layer is locked: a
 * file counts while it exists and its last write time plus the lock's Expiry in minutes is still
 * in the future. Expired files are only removed lazily, just before a layer is locked or checked.
 * An in-memory dictionary maps lock ids to Lock objects so ReleaseLock can find the layers a lock
 * covers; it is filled from disk when the class is first used and reloaded whenever ReleaseLock
 * meets an unknown id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using LanriDor.Settings;
using LanriDor.Web.SGCustomMiddlewares;
using IxvaTo.Common;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS
{
    public class LockManager
    {
        /// <summary>
        /// Single shared instance; every field it uses is static.
        /// </summary>
        private static LockManager _instance = new LockManager();
        private static XmlSerializer _serializer = new XmlSerializer(typeof(Lock), new Type[] { typeof(Lock) });
        /// <summary>
        /// Lock id to Lock cache; every access is wrapped in lock(_locksByGuid) because requests
        /// run concurrently.
        /// </summary>
        private static Dictionary<Guid, Lock> _locksByGuid = new Dictionary<Guid, Lock>();

        private const string LOCK_EXTENSION = ".lock";

        public static LockManager Instance { get { return _instance; } }

        static LockManager()
        {
            LoadLocks();
        }

        /// <summary>
        /// Reads every *.lock file into the cache. A file that cannot be opened or deserialized is
        /// skipped, and a missing directory leaves the cache unchanged; all errors are swallowed.
        /// </summary>
        private static void LoadLocks()
        {
            try
            {
                foreach (string file in Directory.GetFiles(SGServerInit.SerializationDirectory, "*" + LOCK_EXTENSION))
                {
                    try
                    {
                        using (FileStream reader = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            Lock l = (Lock)_serializer.Deserialize(reader);
                            lock (_locksByGuid)
                            {
                                // Several layer files carry the same Lock, so the indexer simply
                                // overwrites the entry for the same Id.
                                _locksByGuid[l.Id] = l;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Overload that wraps the layers in a new Lock, whose construction is defined on the Lock
        /// type.
        /// </summary>
        public Guid AcquireLock(List<Layer> layers)
        {
            Lock @lock = new Lock(layers);
            return AcquireLock(@lock);
        }

        /// <summary>
        /// Creates one file per layer, each containing the same serialized Lock, and returns the
        /// lock's Id only after every file was written.
        /// </summary>
        public Guid AcquireLock(Lock @lock)
        {
            List<string> acquiredLocks = new List<string>();
            foreach (string layerName in @lock.Layers)
            {
                string filePath = LockFileName(layerName);
                // Clears a stale file first, because CreateNew below fails whenever any file of
                // that name exists, expired or not.
                DeleteIfExpired(filePath);
                try
                {
                    // FileMode.CreateNew fails if the file already exists, so creating the file is
                    // itself the test that the layer is free.
                    using (FileStream writer = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        _serializer.Serialize(writer, @lock);
                    }
                }
                catch
                {
                    //remove all previous locks on acquisition error
                    foreach (string acquiredLock in acquiredLocks)
                    {
                        File.Delete(acquiredLock);
                    }
                    throw new StreamerException(String.Format(CultureInfo.CurrentCulture, Localization.L._("LockManager_FailedToLock"), layerName));
                }
                acquiredLocks.Add(filePath);
            }
            // The lock is cached only after all files exist, so a failed acquisition leaves no
            // cache entry.
            lock (_locksByGuid)
            {
                _locksByGuid[@lock.Id] = @lock;
            }
            return @lock.Id;
        }

        /// <summary>
        /// Example: a file last written at 10:00 with Expiry 30 is deleted once local time passes
        /// 10:30. FileShare.Delete lets File.Delete remove the file while this stream is still
        /// open. Any error is swallowed, so an unreadable file stays and still counts as a lock.
        /// </summary>
        private void DeleteIfExpired(string filePath)
        {
            try
            {
                if (!File.Exists(filePath)) return;
                using (FileStream reader = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Delete))
                {
                    Lock @lock = (Lock)_serializer.Deserialize(reader);
                    if (File.GetLastWriteTime(filePath).AddMinutes(@lock.Expiry) < DateTime.Now)
                    {
                        File.Delete(filePath);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// True only when the layer's file exists, is not expired and carries lockId. Any failure,
        /// including a missing file or one held open by another reader, yields false. The file's
        /// lock is also put back into the cache.
        /// </summary>
        public bool LayerIsLocked(Layer layer, Guid lockId)
        {
            try
            {
                DeleteIfExpired(LockFileName(layer));
                using (FileStream reader = new FileStream(LockFileName(layer), FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    Lock @lock = (Lock)_serializer.Deserialize(reader);
                    lock (_locksByGuid)
                    {
                        _locksByGuid[@lock.Id] = @lock;
                    }
                    return @lock.Id == lockId;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when an unexpired lock file can be read. An IOException, such as a missing file or
        /// a file held open elsewhere, is answered by File.Exists. Any other error, for example an
        /// undeserializable file, yields false.
        /// </summary>
        public bool LayerIsLocked(Layer layer)
        {
            try
            {
                DeleteIfExpired(LockFileName(layer));
                using (FileStream reader = new FileStream(LockFileName(layer), FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    Lock @lock = (Lock)_serializer.Deserialize(reader);
                    return true;
                }
            }
            catch (IOException)
            {
                return File.Exists(LockFileName(layer));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes the layer's lock file whatever lock owns it; a missing file or other error is
        /// ignored.
        /// </summary>
        public void ForceReleaseLock(Layer layer)
        {
            try
            {
                using (FileStream reader = new FileStream(LockFileName(layer), FileMode.Open, FileAccess.Read, FileShare.Delete))
                {
                    //Remove lock file
                    File.Delete(LockFileName(layer));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes every lock file that still belongs to lockId and drops the id from the cache.
        /// Throws a StreamerException if the id is unknown even after reloading from disk.
        /// </summary>
        public void ReleaseLock(Guid lockId)
        {
            Lock @lock;
            lock (_locksByGuid)
            {
                if (!_locksByGuid.ContainsKey(lockId))
                {
                    // A miss may mean the lock was written by another process, or was not yet on
                    // disk when the cache was loaded, so the directory is read again.
                    LoadLocks();
                }
                if (!_locksByGuid.ContainsKey(lockId))
                {
                    throw new StreamerException(String.Format(CultureInfo.CurrentCulture, Localization.L._("LockManager_LockDoesNotExists"), lockId));
                }
                @lock = _locksByGuid[lockId];
            }

            // Each file is re-read and deleted only if it still carries this id, so a layer
            // relocked by another lock after this one expired keeps its new lock. Errors per file
            // are ignored.
            foreach (string layerName in @lock.Layers)
            {
                string filePath = LockFileName(layerName);
                try
                {
                    using (FileStream reader = new FileStream(LockFileName(layerName), FileMode.Open, FileAccess.Read, FileShare.Delete))
                    {
                        Lock l = (Lock)_serializer.Deserialize(reader);
                        if (l.Id == lockId)
                        {
                            //Remove lock file
                            File.Delete(filePath);
                        }
                    }
                }
                catch
                {
                }
            }
            lock (_locksByGuid)
            {
                // The id leaves the cache even if some files could not be deleted.
                _locksByGuid.Remove(lockId);
            }
        }

        private static string LockFileName(Layer layer)
        {
            return LockFileName(layer.Name);
        }

        /// <summary>
        /// Example: layer "Roads" maps to "&lt;SerializationDirectory&gt;/Roads.lock"; the layer
        /// name is used as given.
        /// </summary>
        private static string LockFileName(string layerName)
        {
            return Path.Combine(SGServerInit.SerializationDirectory, layerName + LOCK_EXTENSION);
        }
    }
}
