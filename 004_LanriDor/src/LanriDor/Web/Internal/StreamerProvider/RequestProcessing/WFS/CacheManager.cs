/*
 * Reads cached data blocks for one layer and prepares each block's feature info before callers see
 * it. All streams every cache entry through a repository that it opens and closes itself. GetData
 * fetches chosen blocks through a repository that stays open and is registered with
 * DataAdapterManager for the layer, so later calls reuse it. Both paths pass blocks to
 * UpdateFeatureInfoList. It skips encrypted caches and already initialized blocks, computes each
 * block's bounding box section, and then either queues a cache save or logs a warning.
 */
using LanriDor.ActionsQueue;
using LanriDor.CacheRepository;
using LanriDor.SFSDataAdapters;
using LanriDor.Settings;
using IxvaTo.Common.Localization;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS
{
    public class CacheManager
    {
        private Layer Layer { get; set; }

        public CacheManager(Layer layer)
        {
            Layer = layer;
        }

        public IEnumerable<CacheData> All()
        {
            // Because the method is an iterator, the repository is opened on the first MoveNext
            // rather than when All is called. The finally closes it once enumeration ends or the
            // enumerator is disposed.
            ICacheRepository cacheRepository = CacheRepositoryFactory.GetCacheRepository(Layer, false);
            if (cacheRepository != null)
            {
                try
                {
                    cacheRepository.OpenConnection();
                    foreach (CacheData data in cacheRepository.All)
                    {
                        // Each entry is wrapped in a one-item list so that it is processed before
                        // it is yielded.
                        UpdateFeatureInfoList(cacheRepository, new List<CacheData> { data });
                        yield return data;
                    }
                }
                finally
                {
                    cacheRepository.CloseConnection();
                }
            }
        }

        public List<CacheData> GetData(IEnumerable<LayerBlock> blocks, bool returnNullOnMissing)
        {
            if (Layer.NoLayerCache)
            {
                return null;
            }

            List<CacheData> cacheDataList = new List<CacheData>();
            ICacheRepository cacheRepository = DataAdapterManager.GetCacheAdapter(Layer);
            // A repository already registered for this layer is reused as is. Otherwise a new one
            // is opened and registered, and its connection stays open after this call.
            if (cacheRepository == null)
            {
                cacheRepository = CacheRepositoryFactory.GetCacheRepository(Layer, false);
                cacheRepository.OpenConnection();
                DataAdapterManager.AddCacheAdapter(Layer, cacheRepository);
            }

            foreach (LayerBlock block in blocks)
            {
                CacheData data = null;
                data = cacheRepository.GetData(block);
                if (data == null)
                {
                    // With returnNullOnMissing set, the result is all or nothing: one missing
                    // block returns null and skips the feature info update. Without it, missing
                    // blocks are dropped, so three blocks with one missing yield a two-item list.
                    if (returnNullOnMissing)
                    {
                        return null;
                    }
                    else
                    {
                        continue;
                    }
                }
                cacheDataList.Add(data);
            }

            UpdateFeatureInfoList(cacheRepository, cacheDataList);
            return cacheDataList;
        }

        private void UpdateFeatureInfoList(ICacheRepository cacheRepository, List<CacheData> dataList)
        {
            // Make sure we don't index encrypted cache since these features aren't queried via WFS and we don't have access to data anyway.
            if (Layer.CacheIsEncrypted)
                return;

            foreach (CacheData data in dataList)
            {
                if (!data.FeatureInfoListInitialized)
                {
                    data.CalculateBoundingBoxSection();

                    // GetData never reaches here with NoLayerCache set, since it returns early;
                    // only All can.
                    if (!Layer.NoLayerCache)
                    {
                        if (Layer.DataSource.Dynamic)
                        {
                            // Write to native layer cache.
                            ActionsQueueManager.Instance.Enqueue(new SaveCacheDataAction(cacheRepository, data));
                        }
                        else
                        {
                            Logger.Warn(string.Format(CultureInfo.CurrentCulture, Localization.L._("StreamingWFS_OldCacheTitle"), HttpUtility.HtmlEncode(Layer.Name)), null, 
                                string.Format(CultureInfo.CurrentCulture, Localization.L._("StreamingWFS_OldCacheDescription"), HttpUtility.HtmlEncode(Names.CacheCreator)));
                        }
                    }
                }
            }
        }
    }
}
