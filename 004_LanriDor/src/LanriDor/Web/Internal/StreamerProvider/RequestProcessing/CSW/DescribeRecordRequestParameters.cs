/*
 * Reads DescribeRecord parameters at construction, from the query string for GET and from the XML
 * body otherwise. The output format defaults to application/xml and the schema language to
 * XMLSCHEMA. The requested type names become LayerNames, which is an empty list when none are
 * given.
 */
using System;
using System.Collections.Generic;

using Microsoft.AspNetCore.Http;
using IxvaTo.Common;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW
{
    public class DescribeRecordRequestParameters : CSWRequestParameters
    {
        public DescribeRecordRequestParameters(HttpContext context, string postBodyString) : base(context, postBodyString)
        {
            if (IsGetRequest)
            {
                ParseGetRequest(Context);
                return;
            }
            ParsePostRequest(Context);
        }

        public List<String> LayerNames { get; private set; }
        public String OutputFormat { get; private set; }
        public String SchemaLanguage { get; private set; }

        /// <summary>
        /// Each element this matches in the POST body contributes its inner text as one layer name.
        /// </summary>
        protected override string XPathQuery { get { return "//csw:TypeName"; } }

        private void ParseGetRequest(HttpContext Context)
        {
            this.OutputFormat = this.ValueOrDefaultFromQueryString("outputFormat", "application/xml");
            this.SchemaLanguage = this.ValueOrDefaultFromQueryString("schemaLanguage", "XMLSCHEMA");
            // This reads the singular key typeName rather than LayerNameKey. The value is
            // URL-decoded and split on commas with empty pieces dropped, so "a,,b" yields
            // ["a","b"]; a missing key gives an empty list.
            this.LayerNames = this.ValueOrDefaultFromQueryString<List<string>>("typeName", new List<string>(), s => new List<string>( System.Web.HttpUtility.UrlDecode(s).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)));
        }

        private void ParsePostRequest(HttpContext Context)
        {
            this.OutputFormat = this.ValueOrDefaultFromPostBody<String>(null, "outputFormat", "application/xml", s => s);
            this.SchemaLanguage = this.ValueOrDefaultFromPostBody<String>(null, "schemaLanguage", "XMLSCHEMA", s => s);
            // The list must exist before the callback below adds to it.
            this.LayerNames = new List<string>();
            ValueOrDefaultFromPostBody(XPathQuery, (node) => LayerNames.Add(node.InnerText));
        }

    }
}
