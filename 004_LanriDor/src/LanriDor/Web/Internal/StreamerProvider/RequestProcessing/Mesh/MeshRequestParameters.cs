/*
 * Parses mesh request parameters: the numeric block id and the client's cached layer GUID come
 * from the query string, and layer names come from the "layer" key. Only layers of type Mesh pass
 * validation, and POST bodies are not supported.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Http;
using LanriDor.SFSDataAdapters;
using LanriDor.Settings;
using IxvaTo.Common;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.Mesh
{
    public class MeshRequestParameters : RequestParameters
    {
        public long RequestedId { get; private set; }

        public Guid Guid { get; private set; }

        public MeshRequestParameters(HttpContext context, string postBodyString) : base(context, postBodyString) { ParseContext(Context); }

        private void ParseContext(HttpContext Context)
        {
            // Parsing uses the invariant culture with NumberStyles.Any, so "1,000" and "1e3" both
            // give 1000; an absent id stays -1.
            RequestedId = this.ValueOrDefaultFromQueryString<long>("id", -1, s => Int64.Parse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture));
            // An absent guid stays Guid.Empty, which HandleMeshRequest reads as "no cached GUID".
            Guid = this.ValueOrDefaultFromQueryString<Guid>("guid", Guid.Empty, s => new Guid(s));
        }

        protected override string LayerNameKey { get { return "layer"; } }

        protected override bool IsLayerValid(Layer layer)
        {
            return layer.Type == LayerType.Mesh;
        }

        protected override string XPathQuery
        {
            get { throw new NotSupportedException("Please override XPathQuery to support post requests"); }
        }

    }
}
