/*
 * A cache store keyed two ways, by LayerBlock and by string id. OpenConnection and CloseConnection
 * bracket the other calls.
 */
using System;
using System.Collections.Generic;
using LanriDor.SFSDataAdapters;

namespace LanriDor.CacheRepository
{
	public interface ICacheRepository : IDisposable
	{
		void OpenConnection();

		void CloseConnection();

		bool Exists(LayerBlock block);

		CacheData GetData(LayerBlock block);

		void SaveData(CacheData data);

		IEnumerable<CacheData> All { get;}

		string GetData(string id);

		void SaveData(string id, string data);

		void DeleteCacheAsync();

		void DeleteData(IEnumerable<LayerBlock> blocks);
	}
}
