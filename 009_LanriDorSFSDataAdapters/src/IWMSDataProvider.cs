using System;
using System.Collections.Generic;

namespace LanriDor.SFSDataAdapters
{
  /// <summary>
  /// Represents interface for data provider, converting external data into JPG/PNG image.
  /// </summary>
  public interface IWMSDataProvider : IDisposable
  {
    /// <summary>
    /// Gets the data in specified extent and size. 
    /// </summary>
    /// <param name="ids">layerIDs</param> 
    /// <param name="requestedBoundingBox">Bounding box in which data is requested (for generating of picture)</param>
    /// <param name="clippingBBoxes">Layer block list information. maybe for use in clip image, where picture region is defined with layer extentes.</param>
    /// <param name="format">Output format of the requested map. The threeRequired OpenGIS format types are "image/png", "image/gif" and "image/jpeg".</param>
    /// <param name="width">The width in pixels of map picture</param>
    /// <param name="height">The height in pixels of map picture</param>
    /// <param name="transparent">Indicates whether the background of the map shouldby rendered in transparency</param>
    /// <param name="bgColor">Hexadecimal red-green-blue (RGB) value for the background color value. Used only when transparent is false (0 - 16777215)</param>
    /// <param name="queryParams">additional parameters passed to providers(not recomented). recomended to use only for experimental purposes. some may  resets when data is in cache, and  same
    ///  layers, but with different additional params can have different  UniqueID (this field is string). better choose predefined parameters</param>
    /// <param name="contentType">[out] content MIME type for response</param>
    /// <returns>JPG or PNG image data. null when image generation request timeout occurred</returns>
    byte[] GetData(List<string> ids, LayerBlock requestedBoundingBox, List<LayerBlock> clippingBBoxes, string format, int width,
		   int height, bool transparent, int bgColor, string queryParams, out string contentType, string fullUrl = null, int? flags = null);
  }
}
