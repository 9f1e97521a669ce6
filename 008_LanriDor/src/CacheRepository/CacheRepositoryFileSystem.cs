/*
 * Stores cached query results for layer blocks as one file per block under the cache path, with
 * the path laid out by FileNameManager for the given version. It also keeps plain text entries
 * keyed by id directly under that path. Block reads and creation times need the exact file, while
 * Exists also accepts an existing block directory. All walks the whole tree to reload every
 * readable .xml block file. Deleting the whole cache is handed to the actions queue, and deleting
 * single blocks is refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using LanriDor.ActionsQueue;
using LanriDor.SFSDataAdapters;
using IxvaTo.Common.Localization;

namespace LanriDor.CacheRepository
{
    class CacheRepositoryFileSystem : CacheRepositoryBase
    {
        private int CacheVersion { get; set; }

        public CacheRepositoryFileSystem(string cachePath, Func<DateTime, bool> expired, int cacheVersion)
            : base(cachePath, expired)
        {
            CacheVersion = cacheVersion;
            // Creates the root at construction so later reads and text writes under CachePath have
            // a directory; CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(cachePath);
        }

        protected override CacheData InternalGetData(LayerBlock block)
        {
            if (InternalExists(block, true))
            {
                return new CacheData(File.ReadAllBytes(GetBlockPath(block)), block);
            }
            return null;
        }

        protected override void InternalSaveData(CacheData data)
        {
            var blockPath = GetBlockPath(data.BoundingBox);
            // The block file may belong in a subdirectory that does not exist yet, so its parent
            // is created before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(blockPath));
            File.WriteAllBytes(blockPath, data.Serialize());
        }

        protected override DateTime GetCreationTime(LayerBlock block)
        {
            if (InternalExists(block, true))
            {
                FileInfo fi = new FileInfo(GetBlockPath(block));
                // The file's last write time, which each save refreshes, is reported as the
                // block's creation time.
                return fi.LastWriteTime;
            }
            return DateTime.MinValue;
        }

        private string GetBlockPath(LayerBlock block)
        {
            return Path.Combine(CachePath, FileNameManager.GetBlockPath(block, CacheVersion));
        }

        public override IEnumerable<CacheData> All
        {
            get
            {
                // Walks breadth-first with an explicit queue, yielding each folder's .xml files
                // before queuing its subfolders; the Exists check skips a queued folder that has
                // since been removed.
                Queue<string> directoriesQueue = new Queue<string>();
                directoriesQueue.Enqueue(CachePath);
                while (directoriesQueue.Count > 0)
                {
                    var currentDirectory = directoriesQueue.Dequeue();
                    if (Directory.Exists(currentDirectory))
                    {
                        foreach (var file in Directory.GetFiles(currentDirectory, "*.xml", SearchOption.TopDirectoryOnly))
                        {
                            CacheData cacheData = null;
                            try
                            {
                                // A file that cannot be read, or whose name does not parse into
                                // four coordinates, throws here and is skipped.
                                cacheData = new CacheData(File.ReadAllBytes(file), ExtractBlockFromPath(file));
                            }
                            catch (Exception)
                            {
                                //skip this cache data
                            }
                            if (cacheData != null)
                            {
                                yield return cacheData;
                            }
                        }
                        foreach (var directory in Directory.GetDirectories(currentDirectory))
                        {
                            directoriesQueue.Enqueue(directory);
                        }
                    }
                }
            }
        }

        private LayerBlock ExtractBlockFromPath(string file)
        {
            // Fields 1 to 4 of the underscore-split name are parsed as invariant-culture
            // coordinates, e.g. "b_1.5_2_3_4.xml" gives 1.5, 2, 3, 4; field 0 is ignored, and
            // fewer than five fields throws.
            var arr = Path.GetFileNameWithoutExtension(file).Split('_');
            return new LayerBlock(double.Parse(arr[1], CultureInfo.InvariantCulture),
                double.Parse(arr[2], CultureInfo.InvariantCulture),
                double.Parse(arr[3], CultureInfo.InvariantCulture),
                double.Parse(arr[4], CultureInfo.InvariantCulture));
        }

        public override bool Exists(LayerBlock block)
        {
            return InternalExists(block, false);
        }

        private bool InternalExists(LayerBlock block, bool exact)
        {
            //The queries by their nature will always expect that the returned cache wil be supersets of the original query.
            //The basic cache implementations store the result in a directory structure of each page.
            var blockPath = GetBlockPath(block);
            if (File.Exists(blockPath))
                return true;
            // Exact checks, used for reads and creation times, need the file itself; otherwise an
            // existing directory for the block counts as a hit.
            if (exact)
                return false;
            return Directory.Exists(Path.GetDirectoryName(blockPath));
        }

        public override string GetData(string id)
        {
            // The id is joined to CachePath as given, so it may name a subfolder; a missing file
            // yields null.
            string path = Path.Combine(CachePath, id);
            if (File.Exists(path))
            {
                return File.ReadAllText(path, Encoding.UTF8);
            }
            return null;
        }

        public override void SaveData(string id, string data)
        {
            string path = Path.Combine(CachePath, id);
            // Saving null removes the entry instead of writing it.
            if (data == null)
            {
                File.Delete(path);
            }
            else
            {
                File.WriteAllText(path, data, Encoding.UTF8);
            }
       }

        public override void DeleteCacheAsync()
        {
            // Deletion runs later through the shared queue, so the files may still exist when this
            // returns.
            ActionsQueueManager.Instance.Enqueue(new ArchiveDirectoryAction(CachePath));
        }

        public override void DeleteData(IEnumerable<LayerBlock> blocks)
        {
            throw new NotSupportedException(Localization.L._("CacheRepositoryFileSystem_DeleteNotSupported"));
        }
    }
}
