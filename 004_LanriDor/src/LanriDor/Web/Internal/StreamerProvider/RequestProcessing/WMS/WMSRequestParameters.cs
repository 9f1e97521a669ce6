/*
 * Specialises the shared request-parameter parsing for WMS. Layer names are read from the "layers"
 * query key, and the layer filter keeps only raster catalog items that can be served over WMS.
 */
using System;
using Catalog.Model;
using LanriDor.Settings;

using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WMS
{
    public class WMSRequestParameters : RequestParameters
    {
        public WMSRequestParameters(HttpContext context, string postBodyString)
            : base(context, postBodyString)
        { }

        /// <summary>
        /// The base parser reads the requested layer names from the query value under this key.
        /// </summary>
        protected override string LayerNameKey
        {
            get { return "layers"; }
        }

        /// <summary>
        /// Layers flagged as missing Strmi are dropped. Only the raster catalog
        /// types (Raster's members) can be served over WMS.
        /// </summary>
        protected override bool IsLayerValid(Layer layer)
        {
            if (layer.CatalogItem.IsMissingStrmi.HasValue && layer.CatalogItem.IsMissingStrmi.Value)
            {
                return false;
            }
            return layer.CatalogType == SpatialItemType.Imagery ||
                   layer.CatalogType == SpatialItemType.Elevation ||
                   layer.CatalogType == SpatialItemType.UnknownRaster ||
                   layer.CatalogType == SpatialItemType.RasterComplex;
        }

        protected override string XPathQuery
        {
            get { throw new NotImplementedException(); }
        }
    }
}
