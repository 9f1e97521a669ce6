/*
 * Declares a disposable 3DML data source that opens and closes a connection per layer, fetches
 * meshes and mesh indexes by id asynchronously, and extracts raw data.
 */
using System;

namespace LanriDor.SFSDataAdapters
{
    public interface I3DMLDataProvider : IDisposable
    {
        void OpenConnection(string layerId, string layerName);
        void CloseConnection();

        Task<byte[]> GetMesh(long id);

        Task<byte[]> GetMeshIndex(long id);

        string FeatureLayerIndexToTabeName(int index);

        byte[] Extract3DMLData(string commad, string param);
    }
}
