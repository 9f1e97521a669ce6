using System;
using System.Collections.Generic;

namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// Base of every data adapter: an adapter is built from its connection parameters, opened on
    /// one layer (OpenConnection with a LayerInfo) and then asked about that layer. Dispose closes
    /// the connection.
    /// </summary>
    public abstract class SFSDataAdapter : ILayerProvider
    {
        /// <summary>
        /// The layer the adapter is opened on.
        /// </summary>
        protected LayerInfo _layerInfo;

        private bool _skipBBOXCalc;

        public abstract void OpenConnection();

        // Meshes are served by the adapters that hold them (the databases, 3DML folders), which
        // implement these themselves; the other adapters have none.
        System.Threading.Tasks.Task<byte[]> ILayerProvider.GetMesh(long id) => throw new NotSupportedException();
        System.Threading.Tasks.Task<byte[]> ILayerProvider.GetMeshIndex(long id) => throw new NotSupportedException();
        string ILayerProvider.FeatureLayerIndexToTabeName(int index) => throw new NotSupportedException();
        byte[] ILayerProvider.Extract3DMLData(string command, string param) => throw new NotSupportedException();

        public abstract void CloseConnection();

        /// <summary>
        /// Keeps the layer; the adapters that need a connection for it open one themselves.
        /// </summary>
        public virtual void OpenConnection(LayerInfo layerInfo)
        {
            if (_skipBBOXCalc && layerInfo != null)
                layerInfo.SkipBBOXCalc = true;
            _layerInfo = layerInfo;
        }

        public void OpenConnection(string layerId, string layerName)
        {
            OpenConnection(new LayerInfo(layerId, layerName));
        }

        public void OpenConnection(string layerId, string layerName, string exactFullPath, bool isTransactional)
        {
            OpenConnection(new LayerInfo(layerId, layerName, exactFullPath, isTransactional));
        }

        public abstract List<LayerAttribute> GetAttributes();

        public abstract LayerBlock GetBoundingBox();

        public abstract LayerBlock GetLatLonBoundingBox();

        public abstract LayerType GetLayerType();

        public abstract List<LayerInfo> GetLayersList();

        public abstract List<string> GetSupportedSRSList(string defaultWKT = null);

        public abstract string GetWellKnowText();

        /// <summary>
        /// The full WKT of the layer; by default the same as GetWellKnowText.
        /// </summary>
        public virtual string GetWKTFull()
        {
            return GetWellKnowText();
        }

        /// <summary>
        /// Number of features in the layer, -1 when the adapter does not count them.
        /// </summary>
        public virtual long GetFeatureCount()
        {
            return -1;
        }

        /// <summary>
        /// Guid of the layer's content; Guid.Empty when the source has none.
        /// </summary>
        public virtual Guid GetGuid()
        {
            return Guid.Empty;
        }

        /// <summary>
        /// Whether the adapter can work here; failReason says why not.
        /// </summary>
        public virtual bool CanBeUsed(out string failReason)
        {
            failReason = string.Empty;
            return true;
        }

        public virtual bool TestUTF8Capability()
        {
            return false;
        }

        public virtual SerializableStringDictionary<object> GetLayerProperties()
        {
            return new SerializableStringDictionary<object>();
        }

        /// <summary>
        /// The block cache an adapter's layers use: version 4, the SQLite cache (CacheRepositorySQLite),
        /// which LayersManager also gives a layer whose scan recorded none (-1).
        /// </summary>
        public virtual int GetCacheVersion()
        {
            return 4;
        }

        /// <summary>
        /// The adapter type and the layer it is opened on.
        /// </summary>
        public virtual string GetSourceDescription()
        {
            if (_layerInfo == null)
                return GetType().Name;
            return GetType().Name + ": " + (string.IsNullOrEmpty(_layerInfo.FullPath) ? _layerInfo.ID : _layerInfo.FullPath);
        }

        public virtual bool IsCacheEncrypted()
        {
            return false;
        }

        public void SetSkipBBOXCalc(bool val)
        {
            _skipBBOXCalc = val;
            if (_layerInfo != null)
                _layerInfo.SkipBBOXCalc = val;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                CloseConnection();
        }
    }
}
