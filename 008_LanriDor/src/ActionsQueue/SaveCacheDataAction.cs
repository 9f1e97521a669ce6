/*
 * Writes one CacheData through a repository, opening the connection before the save and closing it
 * afterward. With zero retries, an error goes straight to HandleError, which does nothing here
 * because no handler is passed.
 */
using LanriDor.CacheRepository;
using LanriDor.SFSDataAdapters;

namespace LanriDor.ActionsQueue
{
	public class SaveCacheDataAction : AbstractAction
	{
		private CacheData _data;
		private ICacheRepository _cacheRepository;
		public SaveCacheDataAction(ICacheRepository cacheRepository, CacheData data)
			: base("SaveCacheDataAction" + data.BoundingBox + cacheRepository, 0)
		{
			_cacheRepository = cacheRepository;
			_data = data;
		}

		protected override void ExecuteCore()
		{
			try
			{
				_cacheRepository.OpenConnection();
				_cacheRepository.SaveData(_data);
			}
			finally
			{
				// Runs even when the save throws; in CacheRepositorySQLite, closing is also where
				// the pending transaction commits.
				_cacheRepository.CloseConnection();
			}
		}
	}
}
