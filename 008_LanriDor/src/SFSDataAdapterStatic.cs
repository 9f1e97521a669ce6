/*
 * Answers whether a block is already cached for a layer configured in the SFS settings. It looks
 * up the layer's settings entry by name and builds a cache repository from it. It then opens the
 * repository, asks whether the block exists there, and closes it again. The layer comes from
 * _layerInfo, which has to be set before IsExistsData is called.
 */
using System;
using System.Collections.Generic;

using LanriDor.CacheRepository;
using LanriDor.SFSDataAdapters;
using LanriDor.SFSDataAdapters.Filter;
using LanriDor.Settings;

namespace LanriDor
{
    internal class SFSDataAdapterStatic : SFSDataAdapterWFSBase
    {
        public override LayerBlock GetBoundingBox()
        {
            throw new NotImplementedException();
        }

        public override LayerType GetLayerType()
        {
            throw new NotImplementedException();
        }

        public override List<LayerAttribute> GetAttributes()
        {
            throw new NotImplementedException();
        }

        public override void OpenConnection()
        {
            throw new NotImplementedException();
        }

        public override CacheData GetData(LayerBlock block,
            List<LayerAttribute> attributes,
            int? maxFeatureCount,
            FilterFactory filter)
        {
            throw new NotImplementedException();
        }

        public override bool IsExistsData(LayerBlock block)
        {
            // The settings entry is found by the layer's name, not its ID, and is passed with
            // false to the repository factory.
            ICacheRepository repository = CacheRepositoryFactory.GetCacheRepository(SFSSettings.Instance.Layers[_layerInfo.Name], false);
            bool result = false;

            try
            {
                repository.OpenConnection();
                result = repository.Exists(block);
            }
            finally
            {
                // The connection is closed in finally, so a failing Exists call still releases the
                // repository.
                if (repository != null)
                {
                    repository.CloseConnection();
                }
            }

            return result;
        }
        
        public override void CloseConnection()
        {
           
        }

        public override List<LayerInfo> GetLayersList()
        {
            throw new NotImplementedException();
        }

        public override bool CanBeUsed(out string failReason)
        {
            throw new NotImplementedException();
        }
    }
}
