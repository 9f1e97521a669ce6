/*
 * Reads the service, protocol version and request type from either the query string or the root
 * element of the XML post body, for use by RequestProcessorFactory. CreateInstance has to read the
 * post body before parsing, because POST values come from PostDocument. The layer-related base
 * members throw on this type, so only these three values are meant to be used.
 */
using Microsoft.AspNetCore.Http;
using LanriDor.Settings;
using IxvaTo.Common;
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LanriDor.SFSDataAdapters;
using IxvaTo.Common.Localization;
using Catalog.Model;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing
{
    public class RequestProcessorFactoryRequestParameters : RequestParameters
    {
        public static async Task<RequestProcessorFactoryRequestParameters> CreateInstance(HttpContext context)
	    {
		    RequestProcessorFactoryRequestParameters instance = new RequestProcessorFactoryRequestParameters(context);
			
			// Must run before the Get* calls below; otherwise POST requests would parse an empty
			// body and report Unsupported.
			await instance.Init(context);

            instance.ServiceType = instance.GetServiceType();
			instance.Version = instance.GetVersion();
			instance.RequestType = instance.GetRequestType();

            //There are 2 "GetCapabilities" when mapping the urls; so we have to fix this up..
            if (instance.RequestType == RequestType.Capabilities)
            {
                instance.RequestType = RequestType.GetCapabilities;
            }

            //WMS service sends request type "GetMap", which is different ("GetLayerIdsForSite") with our implementation.
            if (instance.RequestType == RequestType.GetMap)
            {
                // These overrides run after parsing, so they replace whatever service the request
                // declared.
                instance.ServiceType = ServiceType.WMS;
            }

            if (instance.RequestType == RequestType.GetLayerExBaseInfo)
            {
                instance.ServiceType = ServiceType.WFS;
            }

            return instance;
	    }

        private RequestProcessorFactoryRequestParameters(HttpContext context)
            : base(context)
        {

        }
		
		public async Task Init(HttpContext context)
		{
			this.PostBodyString = await Methods.ReadPostBody(context);
		}
		
		/// <summary>
		/// Base members that read XPathQuery, LayerNameKey or IsLayerValid (Layers,
		/// GetRequestedLayerNames) throw when used on this type.
		/// </summary>
		protected override string XPathQuery
		{
			get
			{
				throw new NotSupportedException();
			}
		}

        protected override string LayerNameKey
        {
            get { throw new NotSupportedException(); }
        }
	   
	    protected override bool IsLayerValid(Layer layer)
        {
            throw new NotSupportedException();
        }

        public ServiceType ServiceType
	    {
	        get; 
	        private set;

	    }

        public Version Version
        {
            get;
            private set;
        }

        public RequestType RequestType
        {
            get;
            private set;
        }

        private ServiceType GetServiceType()
        {
            try
            {
                if (this.IsGetRequest)
                {
                    // The value is lower-cased and "3dml" becomes "mesh" before the enum parse.
                    ServiceType serviceType = ValueOrDefaultFromQueryString("service", ServiceType.Unsupported, (s) => s.ToLowerInvariant().Replace("3dml", "mesh").EnumParse<ServiceType>());

                    if (serviceType == ServiceType.Unsupported)
                    {
                        // Fallback: takes the first service= value from the raw query string,
                        // matched case-insensitively. This value is not decoded and gets no "3dml"
                        // replacement.
                        var match = Regex.Match(this.Context.Request.QueryString.Value, @"service=([^&]*)", RegexOptions.IgnoreCase);

                        if (match.Success)
                        {
                            return match.Groups[1].Value.ToLowerInvariant().EnumParse<ServiceType>();
                        }
                    }

                    return serviceType;
                }
                else
                {
                    // For POST, the value is the service attribute on the root element.
                    return ValueOrDefaultFromPostBody<ServiceType>(null, "service", ServiceType.Unsupported, (s) => s.ToLowerInvariant().Replace("3dml", "mesh").EnumParse<ServiceType>());
                }
            }
            catch
            {
                return ServiceType.Unsupported;
            }
        }

        private Version GetVersion()
        {
            try
            {
                string version = string.Empty;

                if (this.IsGetRequest)
                {
                    // wmtver is read only when version is missing or empty.
                    version = ValueOrDefaultFromQueryString("version", string.Empty);
                    if (version == string.Empty)
                    {
                        version = ValueOrDefaultFromQueryString("wmtver", string.Empty);
                    }
                }
                else
                {
                    version = ValueOrDefaultFromPostBody<string>(null, "version", string.Empty, (s) => s);
                }

                if (string.IsNullOrEmpty(version))
                {
                    // 99.99.99 is above any real version, so RequestProcessor's Version setter
                    // maps it to the last supported entry.
                    return new Version(99, 99, 99);
                }

                int third = 0;
                int first = 0;
                int second = 0;
                string[] splitted = version.Split('.');
                if (splitted.Length >= 1)
                {
                    first = Int32.Parse(splitted[0], CultureInfo.InvariantCulture);
                }
                if (splitted.Length >= 2)
                {
                    second = Int32.Parse(splitted[1], CultureInfo.InvariantCulture);
                }
                if (splitted.Length >= 3)
                {
                    third = Int32.Parse(splitted[2], CultureInfo.InvariantCulture);
                }

                return new Version(first, second, third);
            }
            catch
            {
            }

            return new Version(99, 99, 99);
        }

        private RequestType GetRequestType()
        {
            try
            {
                if (this.IsGetRequest)
                {
                    return ValueOrDefaultFromQueryString<RequestType>("request", RequestType.Unsupported, (s) => s.EnumParse<RequestType>());
                }
                // For POST, the root element's local name (its prefix removed) is the request
                // type.
                return PostDocument.DocumentElement.LocalName.EnumParse<RequestType>();
            }
            catch
            {
                return RequestType.Unsupported;
            }
        }
    }
}
