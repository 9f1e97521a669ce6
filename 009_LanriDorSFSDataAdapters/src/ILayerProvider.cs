using System;
using System.Collections.Generic;

namespace LanriDor.SFSDataAdapters
{
  /// <summary>
  /// Represents generic data provider.
  /// Some python scripts, pages in translation web site, etc are related to this file. If you want to change parameters in this interface, please check other files.
  /// </summary>
  public interface ILayerProvider : IDisposable
  {
      /// <summary>
      /// Closes connection (Firebird) or closes opened files(ESRI)
      /// </summary>
      void CloseConnection();

      /// <summary>
      /// Gets all attributes for selected layers
      /// </summary>
      /// <returns>List of LayerAttributes</returns>
      List<LayerAttribute> GetAttributes();

      /// <summary>
      /// Gets layer bounding box
      /// </summary>
      /// <returns>Bounding box for layer</returns>
      LayerBlock GetBoundingBox();
      
      /// <summary>
      /// Gets cache version for this layer
      /// </summary>
      /// <returns>Cache version</returns>
      int GetCacheVersion();

      /// <summary>
      /// Gets layer geometry type (see LanriDor.SFSDataAdapters.LayerType)
      /// </summary>
      /// <returns>Geometry type for layer</returns>
      LayerType GetLayerType();

      /// <summary>
      /// Gets layer bounding box in lat/lon
      /// </summary>
      /// <returns>Bounding box for layer in lat/lon srs</returns>
      LayerBlock GetLatLonBoundingBox();

      /// <summary>
      /// For layers where filter type corresponds to multiple objects (e.g. dataset in NETCDF file) returns list of objects. In case of NETCDF, it is list of variables
      /// Usually this is used in Filter form.
      /// </summary>
      List<LayerInfo> GetLayersList();
      /// <summary>
      /// Gets detail description (including connection string)
      /// </summary>
      /// <returns>Source description string</returns>
      string GetSourceDescription();

      /// <summary>
      /// Gets supported SRS list
      /// </summary>
      /// <param name="defaultWKT">3DC.WKT</param>
      List<string> GetSupportedSRSList(string defaultWKT);

       /// <summary>
       /// Gets WKT of opened layer
       /// </summary>
       /// <returns>WKT for layer</returns>
       string GetWellKnowText();

       /// <summary>
       /// Reports whether this layer's cache is stored encrypted, so a reader of the cache knows
       /// whether to decrypt it first.
       /// </summary>
       bool IsCacheEncrypted();
      /// <summary>
      /// Opens connection (esri, firebird(in future maybe others))
      /// </summary>
      void OpenConnection();

       
       /// <summary>
       /// Opens the connection for specified layer
       /// </summary>
       /// <param name="layerInfo">The layer info.</param>
      void OpenConnection(LayerInfo layerInfo);

      /// <summary>
      /// also can apply for files when user only knows layerId (read from url) but not directly source.
      /// </summary>
      /// <param name="layerId"></param>
      /// <param name="layerName"></param>
      void OpenConnection(string layerId, string layerName);

      /// <summary>
      /// Opens the connection for specified layer, with its exact full path and transactional mode
      /// </summary>
      /// <param name="layerId"></param>
      /// <param name="layerName"></param>
      /// <param name="exactFullPath"></param>
      /// <param name="isTransactional"></param>
      void OpenConnection(string layerId, string layerName, string exactFullPath, bool isTransactional);

      /// <summary>
      /// layer guid which is used also in cache
      /// </summary>
      /// <returns>Guid stored in layer</returns>
      Guid GetGuid();

      /// <summary>
      /// Get's some data from layer
      /// </summary>
      SerializableStringDictionary<object> GetLayerProperties();
      /// <summary>
      /// Returns raw mesh bytes for the given id. Mesh is the layer type with value 200, so this
      /// matters for mesh layers rather than vector or image layers.
      /// </summary>
      Task<byte[]> GetMesh(long id);
      /// <summary>
      /// Returns the index bytes that go with the mesh of the same id, so both calls should be
      /// given the same id.
      /// </summary>
      Task<byte[]> GetMeshIndex(long id);
      /// <summary>
      /// Maps a feature layer index to its table name. The member name is kept as it stands, so
      /// implementations and callers must use this exact spelling.
      /// </summary>
      string FeatureLayerIndexToTabeName(int index);
      /// <summary>
      /// Passes a command string and a parameter through to the provider and returns whatever bytes
      /// it produces. The parameter names are kept as they stand.
      /// </summary>
      byte[] Extract3DMLData(String commad, string param);
      /// <summary>
      /// Sets whether bounding box calculation is skipped. Call it before asking for extents if a
      /// skip is wanted.
      /// </summary>
      void SetSkipBBOXCalc(bool val);
  }
}
