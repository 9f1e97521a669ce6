using System.Collections.Generic;
using LanriDor.SFSDataAdapters.Filter;

namespace LanriDor.SFSDataAdapters
{
	/// <summary>
	/// Reads data of WFS layer which is returned by GetFeature request
	/// </summary>
	public interface IWFSDataProvider
	{
		/// <summary>
		/// Opens the feature data for given feature identifier and gets data source
		/// </summary>
		/// <param name="layerId">Feature identifier</param>
		void OpenConnection(string layerId, string layerName);

		/// <summary>
		/// Unlike the two-argument overload, this one also takes an exact full path and a
		/// transactional flag. It mirrors the overload of the same shape on ILayerProvider and on
		/// the transactional interface.
		/// </summary>
		void OpenConnection(string layerId, string layerName, string exactFullPath, bool isTransactional);
        /// <summary>
		/// Opens data source for WFS layer (file in WFS cache). Returns information about layer if source data is based on some database
		/// </summary>
		/// <param name="layerInfo">Layer information</param>
		void OpenConnection(LayerInfo layerInfo);

		/// <summary>
		/// Closes data source (opened DBF source)
		/// </summary>
		void CloseConnection();

		/// <summary>
		/// Checks whether data is present in WFS cache dbf file record
		/// </summary>
		/// <param name="block">WFS layer block</param>
		/// <returns>Flag whether data is available</returns>
		bool IsExistsData(LayerBlock block);

		/// <summary>
		/// Gets data of specified WFS layer within defined geographic extent.
		/// If cache is valid and data is present, reads data from cache file (DBF). Otherwise, performs GetFeature request to remote WFS service.
		/// Creates/updates cache files
		/// </summary>
		/// <param name="block">WFS layer block</param>
		/// <param name="attributes">Layer attributes</param>
		/// <param name="maxFeatureCount">Maximum feature count</param>
		/// <param name="filter">Object containing filter string</param>
		/// <returns>Layer data info containing dataset. Otherwise, null .</returns>
		CacheData GetData(LayerBlock block, List<LayerAttribute> attributes, int? maxFeatureCount, FilterFactory filter);

		/// <summary>
		/// Gets data of specified WFS layer within defined geographic extent.
		/// If cache is valid and data is present, reads data from cache file (DBF). Otherwise, performs GetFeature request to remote WFS service.
		/// Creates/updates cache files
		/// </summary>
		/// <param name="block">WFS layer block</param>
		/// <param name="attributes">Layer attributes</param>
		/// <returns>Layer data info containing dataset. Otherwise, null .</returns>
		CacheData GetData(LayerBlock block, List<LayerAttribute> attributes);
	}
}
