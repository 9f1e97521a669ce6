/*
 * Base for protocol-specific request handlers created by RequestProcessorFactory. It holds the
 * HttpContext, an HttpCacheManager for that context, the post body, and the protocol version
 * negotiated against the subclass's SupportedVersionList. Subclasses implement HandleRequest.
 * Per-layer byte totals build up in LayersForStatistics through UpdateStatistics. Errors are
 * rendered by the StreamerException itself.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Catalog.Model;
using IxvaTo.Common;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http;
using LanriDor.Settings;
using System.Web;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing
{
    public abstract class RequestProcessor
    {
        private string _PostBodyString;

        private Version _version;

        public HttpCacheManager HttpCacheManager
        {
            get;
            private set;
        }

        public ServiceType ServiceType
        {
            get;
            set;
        }
        public RequestType RequestType
        {
            get;
            set;
        }

        public bool PermissionDemanded { get; private set; }

        public List<Layer> AuthorizedLayers
        {
            get;
            set;
        }

        /// <summary>
        /// Sum of the sizes passed to UpdateStatistics for each layer during this request.
        /// </summary>
        public Dictionary<Layer, long> LayersForStatistics
        {
            get;
            private set;
        }

        public long ResponseDataLength
        {
            get;
            set;
        }

        public string PostBodyString
        {
            get
            {
                return _PostBodyString;
            }
        }

        public RequestProcessor(HttpContext context, Version version, string postBodyString)
        {
            Context = context;
            // This calls the abstract SupportedVersionList from the base constructor, so a
            // subclass must return its list without relying on its own constructor having run.
            this.Version = version;
            this.HttpCacheManager = new HttpCacheManager(this.Context);
            this.LayersForStatistics = new Dictionary<Layer, long>();
            _PostBodyString = postBodyString;
        }

        /// <summary>
        /// Example: calls with 100 and then 250 for the same layer leave 350 stored for it.
        /// </summary>
        public void UpdateStatistics(Layer layer, long size)
        {
            if (!LayersForStatistics.ContainsKey(layer))
            {
                LayersForStatistics.Add(layer, 0);
            }

            LayersForStatistics[layer] += size;
        }

        public abstract Task HandleRequest();

        public HttpContext Context
        {
            get;
            private set;
        }

        
        /// <summary>
        /// The requested protocol version.
        /// </summary>
        public Version Version
        {
            get
            {
                return _version;
            }
            private set
            {
                // Starts at the first entry and moves to each later entry the value is at least
                // equal to. With [1.1.1, 1.3.0], 1.2 gives 1.1.1, 1.0 gives 1.1.1, and 99.99.99
                // gives 1.3.0.
                this._version = SupportedVersionList[0];
                for (int i = 0; i < SupportedVersionList.Count; ++i)
                {

                    if (value >= SupportedVersionList[i])
                        _version = SupportedVersionList[i];
                }
            }
        }

        protected abstract List<Version> SupportedVersionList
        {
            get;
        }

        protected string SafeForXml(string str)
        {
            // "&" is replaced first, so the entities added afterwards are not escaped a second
            // time. Quotes are left as they are.
            return str.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        public virtual async Task HandleError(StreamerException ex)
        {
            await ex.RenderToHttpContext(Context);

        }

        public virtual void DemandPermission(List<Layer> layers)
        {
            // The base class only records that permission was demanded; the layers argument is not
            // used here.
            this.PermissionDemanded = true;
        }
    }
}
