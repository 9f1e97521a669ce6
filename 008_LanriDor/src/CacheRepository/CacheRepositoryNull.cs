/*
 * Implements the repository with no storage. Reads return null, false, DateTime.MinValue or an
 * empty sequence, and writes, deletes and DeleteCacheAsync do nothing. Its base gets null for both
 * the cache path and the expiry check.
 */
using System.Collections.Generic;
using LanriDor.SFSDataAdapters;

namespace LanriDor.CacheRepository
{
	internal class CacheRepositoryNull : CacheRepositoryBase
	{
		public CacheRepositoryNull()
			: base(null, null)
		{
		}

		protected override CacheData InternalGetData(LayerBlock block)
		{
			return null;
		}

		protected override void InternalSaveData(CacheData data)
		{
		}

		protected override System.DateTime GetCreationTime(LayerBlock block)
		{
			return System.DateTime.MinValue;
		}

		public override bool Exists(LayerBlock block)
		{
			return false;
		}

		public override string GetData(string id)
		{
			return null;
		}

		public override void SaveData(string id, string data)
		{
		}

		public override void DeleteCacheAsync()
		{
		}

		public override void DeleteData(IEnumerable<LayerBlock> blocks)
		{
		}

		public override IEnumerable<CacheData> All
		{
			get 
			{
				// An empty iterator, so enumerating All yields nothing and opens no connection.
				yield break;
			}
		}
	}
}
