/*
 * Picks a cache store by version number: -1 gives the do-nothing repository, any other value up to
 * 3 gives the file-system store for that version, and anything higher, including the default 4,
 * gives the SQLite store.
 */
using System;
using LanriDor.Settings;

namespace LanriDor.CacheRepository
{
    public abstract class CacheRepositoryFactory
    {
        public const int DEFAULT_CACHE_VERSION = 4;

        public static ICacheRepository GetCacheRepository(int cacheVersion, string cachePath)
        {
            return GetCacheRepository(cacheVersion, cachePath, null);
        }

        public static ICacheRepository GetCacheRepository(Layer layer, bool force = false, string forceCachePath = null)
        {
            // Returns null rather than a repository when the layer disables caching, so callers
            // must handle null; passing force skips this check.
            if (!force && layer.NoLayerCache)
                return null;

            return GetCacheRepository(layer.CacheVersion, forceCachePath != null ? forceCachePath : layer.CacheFullPath, layer.IsTimeExpired);
        }

        public static ICacheRepository GetCacheRepository(int cacheVersion, string cachePath, Func<DateTime, bool> expired)
        {
            if (cacheVersion == -1)
            {
                return new CacheRepositoryNull();
            }

            if (cacheVersion <= 3)
            {
                return new CacheRepositoryFileSystem(cachePath, expired, cacheVersion);
            }
            return new CacheRepositorySQLite(cachePath, expired);
        }
    }
}
