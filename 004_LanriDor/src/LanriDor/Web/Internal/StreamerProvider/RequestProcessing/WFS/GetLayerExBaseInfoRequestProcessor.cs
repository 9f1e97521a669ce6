/*
 * Answers a request for one layer's block width, auto-width flag, feature count and source WKT as
 * a small XML document. HandleRequest reads typename from the query string, falling back to the
 * form, and resolves it through GetLayerExBaseInfoRequestParameters. It then checks in the session
 * and demands permission on that single layer before filling RESPONSE_TEMPLATE.
 */
using Microsoft.AspNetCore.Http;
using LanriDor.Settings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Xml.Linq;

// ReSharper disable once CheckNamespace
namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS
{
	public class GetLayerExBaseInfoRequestProcessor : WFSRequestProcessor
	{
		/// <summary>
		/// Placeholders: {0} block width, {1} optional WKT element, {2} feature count, {3}
		/// auto-width flag.
		/// </summary>
		private const string RESPONSE_TEMPLATE =
@"<?xml version='1.0'?><LayerExBaseInfo  xmlns:sfs=""http://www.brinetro.com/sfs-schema""><BlockWidth units=""Meter"">{0}</BlockWidth><IsAutoBlockWidth>{3}</IsAutoBlockWidth><FeatureCount>{2}</FeatureCount>{1}</LayerExBaseInfo>";

		public GetLayerExBaseInfoRequestProcessor(HttpContext context, Version version, string postBodyString) 
			: base(context, version, postBodyString)
		{
		}

        public override async Task HandleRequest()
        {

            var name = (string) Context.Request.Query["typename"];
            if (name == null)
            {
                name = (string) Context.Request.Form["typename"];
            }

            var parameters = new GetLayerExBaseInfoRequestParameters(Context, PostBodyString);
            var layers = parameters.Layers;
            AuthorizedLayers = layers;
            var layer = parameters.GetLayer(name);

            if (layer == null)
                throw new Exception("Requested typename not found: " + name);

            LanriDor.Settings.ConcurrentUsersManager.SessionCheckin(Context, layer.CatalogItem);

            AuthorizedLayers = new List<Layer> { layer };
            DemandPermission(new List<Layer> { layer });

            Context.Response.ContentType = "text/xml";

            var blockWidth = layer.SuggestedBlockSize;
            // Projected layers snap the width to 40075000 divided by the nearest power of two. For
            // example, 1000 gives log2(40075) ≈ 15.29, which rounds to 15, so the width becomes
            // 40075000/32768 ≈ 1222.99.
            if (!layer.IsLatLon && blockWidth != 0)
            {
                // Calc to next power of 2
                var negativeZoom = (int)Math.Round(Math.Log(40075000.0 / blockWidth, 2));
                blockWidth = 40075000.0 / Math.Pow(2, negativeZoom);
            }

            // The WKT element is omitted when the source reference is empty, an EPSG code or -1;
            // otherwise the text is wrapped in CDATA.
            var wkt = string.IsNullOrEmpty(layer.SourceWKT)
                          || layer.SourceWKT.ToLower().StartsWith("epsg:")
                          || layer.SourceWKT == "-1"
                ? ""
                : "<WKT>" + new XCData(layer.SourceWKT).ToString() + "</WKT>";

            // Invariant culture keeps a period as the decimal separator in the width.
            await Context.Response.WriteAsync(String.Format(CultureInfo.InvariantCulture, RESPONSE_TEMPLATE, blockWidth, wkt, layer.CatalogItem.FeatureCount, layer.CatalogItem.IsAutoBlockWidth));
		}
    }
}
