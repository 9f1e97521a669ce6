/*
 * Reads go through an expiry check, while storage itself is left to subclasses. GetData asks the
 * subclass for a block's creation time, passes it to the Expired predicate given at construction,
 * and returns null when the predicate reports true. Dispose calls CloseConnection, which
 * subclasses override.
 */
using System;
using System.Collections.Generic;
using LanriDor.SFSDataAdapters;

namespace LanriDor.CacheRepository
{
	public abstract class CacheRepositoryBase : ICacheRepository, IDisposable
	{
		protected abstract CacheData InternalGetData(LayerBlock block);
		protected abstract void InternalSaveData(CacheData data);
		protected abstract DateTime GetCreationTime(LayerBlock block);
		public abstract bool Exists(LayerBlock block);
		public abstract string GetData(string id);
		public abstract void SaveData(string id, string data);
		public abstract void DeleteCacheAsync();
		public abstract void DeleteData(IEnumerable<LayerBlock> blocks);
		public abstract IEnumerable<CacheData> All { get; }

		public string CachePath { get; private set; }
		/// <summary>
		/// When this is null, the expiry check is skipped and every stored block is read.
		/// </summary>
		protected Func<DateTime, bool> Expired { get; private set; }
		public CacheRepositoryBase(string cachePath, Func<DateTime, bool> expired)
		{
			CachePath = cachePath;
			Expired = expired;
		}

		public CacheData GetData(LayerBlock block)
		{
			if (Expired != null)
			{
				var t =GetCreationTime(block);
				if (Expired(t))
				{
					return null;
				}
			}
			return InternalGetData(block);
		}

		public void SaveData(CacheData data)
		{
			InternalSaveData(data);
		}

		public virtual void OpenConnection()
		{
		}

		public virtual void CloseConnection()
		{
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Runs CloseConnection whether disposing is true or false.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			CloseConnection();
		}
	}
}
