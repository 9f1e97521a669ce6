using System;

namespace LanriDor.SFSDataAdapters
{
  /// <summary>
  /// Represents interface for data provider, returning JPG/PNG tile for specified tile ID.
  /// </summary>
  public interface IWMTSDataProvider : IDisposable
  {
    /// <summary>
    /// Gets the data corresponding to the tile specified by the id. 
    /// </summary>
    /// <param name="id">Specifies the Tile Matrix and Tile Row of the requested tile.</param> 
    /// <param name="bbox">bbox for tile</param>
    /// <param name="width">The width in pixels of map picture</param>
    /// <param name="height">The height in pixels of map picture</param>
    /// <param name="format">Output format of the requested map. The threeRequired OpenGIS format types are "image/png", "image/gif" and "image/jpeg".</param>
    /// <param name="queryParams">additional parameters passed to providers. better choose predefined parameters</param>
    /// <param name="contentType">[out] content MIME type for response</param>
    byte[] GetData(string id, LayerBlock bbox, int width, int height, string format, string queryParams, out string contentType, int? flags = null);
  }
}
