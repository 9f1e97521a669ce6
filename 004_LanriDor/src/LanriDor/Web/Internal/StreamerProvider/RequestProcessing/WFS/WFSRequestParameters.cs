/*
 * Configures the shared parameter parsing for WFS requests. Layer names come from the "typeName"
 * key, and only vector feature layers pass validation; POST bodies are not supported at this
 * level.
 */
using System;
using Microsoft.AspNetCore.Http;
using LanriDor.SFSDataAdapters;
using LanriDor.Settings;
using IxvaTo.Common;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS
{
    public class WFSRequestParameters : RequestParameters
    {
        public WFSRequestParameters(HttpContext context, string postBodyString) : base(context, postBodyString)
        {
        }

        protected override string LayerNameKey { get { return "typeName"; } }

        protected override bool IsLayerValid(Layer layer)
        {
            // Seven geometry types are accepted; mesh and every other type fail validation.
            return layer.Type == LayerType.Point ||
                   layer.Type == LayerType.Line ||
                   layer.Type == LayerType.Polygon ||
                   layer.Type == LayerType.Collection ||
                   layer.Type == LayerType.Multipoint ||
                   layer.Type == LayerType.Multiline ||
                   layer.Type == LayerType.Multipolygon;
        }

        protected override string XPathQuery
        {
            get { throw new NotSupportedException("Please override XPathQuery to support post requests"); }
        }
    }
}
