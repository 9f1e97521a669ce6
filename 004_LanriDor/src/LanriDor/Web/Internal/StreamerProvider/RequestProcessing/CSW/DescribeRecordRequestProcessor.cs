/*
 * Answers a CSW DescribeRecord request with a schema description held as an embedded resource. It
 * parses the request into DescribeRecordRequestParameters and records its layers on the base
 * class. It trims the resource when the caller did not ask for the Record type, then checks the
 * output format and schema language. Only after both checks pass is the XML written, so a
 * StreamerException naming the failing parameter as locator leaves the response untouched.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Catalog.Model;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using LanriDor.Settings;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW
{
    public class DescribeRecordRequestProcessor : CSWRequestProcessor
    {
        public DescribeRecordRequestProcessor(HttpContext context, Version version, String postBodyString)
            : base(context, version, postBodyString)
        {

        }

        public async override Task HandleRequest()
        {
            var requestParameters = new DescribeRecordRequestParameters(Context, PostBodyString);

            AuthorizedLayers = requestParameters.Layers;
            // An empty type-name list counts as asking for Record, so a bare request gets the
            // whole resource; both the plain and the csw-prefixed name match.
            var containsRecordRequest = requestParameters.LayerNames.Count == 0 || requestParameters.LayerNames.Contains("Record") || requestParameters.LayerNames.Contains("csw:Record");
            var document = LanriDor.Web.Properties.Resources.cswdescriberecord;

            if (!containsRecordRequest) {
                var xml = new XmlDocument();
                xml.LoadXml(document);
                // Only the root's first child node is dropped; this code treats that node as the
                // Record description.
                xml.DocumentElement.RemoveChild(xml.DocumentElement.FirstChild);
                document = xml.OuterXml;
            }

            // The format check is an exact, case-sensitive string match.
            if (requestParameters.OutputFormat != "application/xml") {
                throw new StreamerException(string.Format(CultureInfo.CurrentCulture, Localization.L._("StreamingCSW_OutputFormatNotSupported"), requestParameters.OutputFormat), ogcCode: null, locator: "outputFormat");
            }

            // The short name and the namespace URI are both accepted, and case is ignored for
            // each.
            if (!string.Equals(requestParameters.SchemaLanguage, "XMLSCHEMA", StringComparison.InvariantCultureIgnoreCase)
                && !string.Equals(requestParameters.SchemaLanguage, "http://www.w3.org/XML/Schema", StringComparison.InvariantCultureIgnoreCase)) {
                throw new StreamerException(string.Format(CultureInfo.CurrentCulture, Localization.L._("StreamingCSW_SchemaLanguageNotSupported"), requestParameters.SchemaLanguage), ogcCode: null, locator: "schemaLanguage");
            }

            Context.Response.ContentType = "text/xml";
            await Context.Response.WriteAsync(document);
        }
    }
}
