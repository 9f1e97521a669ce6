/*
 * Splits one CacheData across a list of blocks. For each feature whose bounding box intersects a
 * block, its XML slice is copied into that block's new CacheData. A feature that crosses two
 * blocks is copied into both. Each resulting piece is then queued as its own SaveCacheDataAction.
 */
using System.Collections.Generic;
using System.Text;
using LanriDor.CacheRepository;
using LanriDor.SFSDataAdapters;

namespace LanriDor.ActionsQueue
{
	public class SplitAndSaveCacheDataAction : AbstractAction
	{
		private List<LayerBlock> _blocks;
		private CacheData _data;
		private ICacheRepository _cacheRepository;

		public SplitAndSaveCacheDataAction(ICacheRepository cacheRepository, List<LayerBlock> blocks, CacheData data)
			: base("StoreCacheFileAction" + cacheRepository + blocks.GetHashCode(), 0)
		{
			_cacheRepository = cacheRepository;
			// The copy keeps later changes to the caller's list out of the split; the Id still
			// uses the hash of the caller's list.
			_blocks = new List<LayerBlock>(blocks);
			_data = data;
		}

		protected override void ExecuteCore()
		{
			var list = new List<CacheData>();
			var strings = new List<StringBuilder>();
			foreach (var block in _blocks)
			{
				list.Add(new CacheData(block));
				strings.Add(new StringBuilder());
			}

			foreach (var fi in _data.FeatureInfoList)
			{
				for (int i = 0; i < _blocks.Count; i++)
				{
					if (_blocks[i].IsIntersect(fi.BoundingBox))
					{
						// The offset is rebased into the block's own XML. A feature at Offset 100
						// and Length 40, appended when the builder holds 25 characters, is
						// recorded at offset 25, and the builder grows to 65.
						list[i].FeatureInfoList.Add(new FeatureInfo(fi.FeatureId, strings[i].Length, fi.Length, fi.BoundingBox));
						strings[i].Append(_data.Xml.Substring(fi.Offset, fi.Length));
					}
				}
			}

			for (int i = 0; i < strings.Count; i++)
			{
				list[i].Xml = strings[i].ToString();
				// Every block is queued, including blocks no feature touched, which are saved with
				// empty Xml.
				ActionsQueueManager.Instance.Enqueue(new SaveCacheDataAction(_cacheRepository, list[i]));
			}
		}
	}
}
