/*
 * Layer parameters for the extended base-info request: layers are named by the typename key, every
 * resolved layer counts as valid, and ValidateLayerList yields an empty list. Layers are therefore
 * resolved one at a time through GetLayer, and XPathQuery throws NotSupportedException for POST
 * lookups.
 */
using Microsoft.AspNetCore.Http;
using LanriDor.SFSDataAdapters;
using LanriDor.Settings;
using IxvaTo.Common;
using System;
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS
{
	public class GetLayerExBaseInfoRequestParameters: RequestParameters
	{
		public GetLayerExBaseInfoRequestParameters(HttpContext context, string postBodyString) : base(context, postBodyString)
		{
		}

		protected override string LayerNameKey => "typename";

		protected override bool IsLayerValid(Layer layer)
		{
            return true;
		}

		protected override string XPathQuery 
		{ 
			get 
			{
				throw new NotSupportedException("Please override XPathQuery to support post requests");
			}
		}

		protected override List<Layer> ValidateLayerList(IEnumerable<string> requestedLayerNames, bool throwOnInvalid)
		{
			var layers = new List<Layer>();
			return layers;
		}

		public Layer GetLayer(string layerName)
		{
			var layer = ResolveLayer(layerName);
			return layer;
		}
    }
}
