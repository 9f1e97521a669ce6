/*
 * Parses a DescribeFeatureType request. The constructor reads outputFormat from the query string
 * for GET, or from the wfs:DescribeFeatureType element of the POST body, and maps it to an output
 * format. The XPathQuery and LayerNameKey overrides tell the base class where type names are
 * found.
 */
using Microsoft.AspNetCore.Http;
using IxvaTo.Common.Localization;
using System;
using System.Globalization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS
{
    public class DescribeFeatureTypeRequestParameters : WFSRequestParameters
    {
        public DescribeFeatureTypeRequestParameters(HttpContext context, string postBodyString) : base(context, postBodyString)
        {
            if (IsGetRequest)
            {
                OutputFormat = ParseOutputFormat(ValueOrDefaultFromQueryString<string>("outputFormat", null, s => s));
            }
            else
            {
                OutputFormat = ParseOutputFormat(ValueOrDefaultFromPostBody<string>("wfs:DescribeFeatureType", "outputFormat", null, s => s));
            }
        }

        protected override string XPathQuery
        {
            get
            {
                // Matches TypeName elements at any depth of the posted XML.
                return "//wfs:TypeName";
            }
        }

        /// <summary>
        /// Gml2 when no outputFormat is given; set only by the constructor.
        /// </summary>
        public DescribeFeatureTypeOutputFormat OutputFormat { get; private set; }

        private DescribeFeatureTypeOutputFormat ParseOutputFormat(string outputFormat)
        {
            // The value is lowercased before matching, so GML2 and gml2 are the same, but the MIME
            // forms must otherwise match exactly. For example, text/xml; subtype=gml/3.1.1 gives
            // Gml3, while any unlisted value throws NotSupportedException with a localized message
            // naming it.
            if (outputFormat != null)
            {
                outputFormat = outputFormat.ToLower();
            }

            switch (outputFormat)
            {
                case "xmlschema":
                case "gml2":
                case "text/xml; subtype=gml/2.1.2":
                    {
                        return DescribeFeatureTypeOutputFormat.Gml2;
                    }
                case "text/xml; subtype=gml/3.1.0":
                case "text/xml; subtype=gml/3.1.1":
                    {
                        return DescribeFeatureTypeOutputFormat.Gml3;
                    }
                case null:
                    {
                        // Let's just default to Gml2, which is what the default says in the WFS spec 1.1.0, section 11.7.b.
                        return DescribeFeatureTypeOutputFormat.Gml2; 
                    }
                default:
                    {
                        throw new NotSupportedException(string.Format(CultureInfo.CurrentCulture, Localization.L._("StreamingWFS_OutputFormatNotSupported"), outputFormat));
                    }
            }
        }

        protected override string LayerNameKey
        {
            get
            {
                // DescribeFeatureType supports a single typeName/typeNames key in only a POST request
                // In a GET request is supports a key-value pair where the key is needed to be 'typeName'
                if (IsGetRequest)
                {
                    return base.LayerNameKey;
                }
                else
                {
                    return null;
                }
            }
        }
    }
}
