/*
 * Parses a CSW GetRecords request into paging, output and filtering settings, from the query
 * string for GET or from the XML post body otherwise. The constraint arrives either as a raw
 * catalog query string, stored as is, or as an OGC filter wrapped in a FilterFactory. That filter
 * is converted to a catalog query only when CatalogQuery is first read. Both paths fill the same
 * properties with the same defaults, and parsing ends by rejecting any output schema other than
 * CSW 2.0.2.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.AspNetCore.Http;
using LanriDor.SFSDataAdapters.Filter;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW
{
    public class GetRecordsRequestParameters : CSWRequestParameters
    {
        /// <summary>
        /// Holds the catalog query, set directly from a raw constraint or filled lazily from Query.
        /// </summary>
        private string _catalogQuery;

        public GetRecordsRequestParameters(HttpContext context, String postBodyString)
            : base(context, postBodyString)
        {
            ParseContext(Context);
        }

        public string ElementSetName { get; private set; }
        public int MaxRecords { get; private set; }
        public int StartPosition { get; private set; }
        public string RequestedTypes { get; private set; }
        public string RequestedTag { get; private set; }
        public string OutputSchema { get; private set; }
        public GetRecordsOutputFormat OutputFormat { get; set; }
        public string ResultType { get; private set; }
        public List<string> ElementNames { get; private set; }
        public List<string> SortOrder { get; private set; }

        public string PostBody
        {
            // The whole root element of the post body as XML text, which the processor echoes back
            // in an acknowledgement.
            get { return PostDocument.DocumentElement.OuterXml; }
        }

        public string CatalogQuery
        {
            get
            {
                // Computed once: later reads return the cached string, and with neither a raw
                // query nor a filter the result stays null.
                if (_catalogQuery == null && Query != null)
                {
                    _catalogQuery = Query.WhereClauseBuilder.GetCatalogQuery();
                }
                return _catalogQuery;
            }
        }

        private FilterFactory Query { get; set; }
        /// <summary>
        /// Overrides the base XPath with //csw:Query, which matches a Query element anywhere in the
        /// document.
        /// </summary>
        protected override string XPathQuery
        {
            get { return "//csw:Query"; }
        }

        private void ParseContext(HttpContext context)
        {

            if (IsGetRequest)
            {
                ParseGetRequest(context);
            }
            else
            {
                ParsePostRequest(context);
            }
            // This runs after either parse path, so GET and POST share the same exact-match schema
            // rule.
            if (OutputSchema != "http://www.opengis.net/cat/csw/2.0.2")
            {
                throw new StreamerException(string.Format(Localization.L._("StreamingCSW_OutputSchemaNotSupported"), OutputSchema), ogcCode: "InvalidParameterValue", locator: "OutputSchema");
            }
        }

        private void ParseGetRequest(HttpContext context)
        {
            var constraintLanguage = ValueOrDefaultFromQueryString("CONSTRAINTLANGUAGE", null);
            var ContstraintString = ValueOrDefaultFromQueryString("Constraint", null);
            // With CONSTRAINTLANGUAGE exactly "CatalogQuery" the Constraint is used verbatim; any
            // other language with a Constraint is parsed as an XML filter fragment.
            if (constraintLanguage == "CatalogQuery")
            {
                _catalogQuery = ContstraintString;
            }
            else if (ContstraintString != null)
            {
                XmlDocument doc = new XmlDocument();
                // The fragment is wrapped in a root declaring the csw, ogc, dc and dct prefixes so
                // prefixed names in it resolve, and malformed XML makes LoadXml throw.
                doc.LoadXml("<csw:GetRecords xmlns:csw='http://www.opengis.net/cat/csw/2.0.2' xmlns:ogc='http://www.opengis.net/ogc' xmlns:dc='http://www.purl.org/dc/elements/1.1/' xmlns:dct='http://www.purl.org/dc/terms'>" + ContstraintString + "</csw:GetRecords>");
                // Only the first child node of the wrapper, the start of the fragment, becomes the
                // filter.
                Query = new FilterFactory(doc.DocumentElement.FirstChild);
            }

            OutputFormat = GetOutputFormat(ValueOrDefaultFromQueryString("outputFormat", "application/xml"));
            ElementSetName = ValueOrDefaultFromQueryString("elementSetName", "full");
            // Int32.Parse throws on a non-numeric value; the defaults are 10 records starting at
            // the 1-based position 1.
            MaxRecords = ValueOrDefaultFromQueryString("maxRecords", 10, s => Int32.Parse(s));
            StartPosition = ValueOrDefaultFromQueryString("startPosition", 1, s => Int32.Parse(s));
            RequestedTypes = ValueOrDefaultFromQueryString("requestedTypes", null, s => s);
            RequestedTag = ValueOrDefaultFromQueryString("requestedTag", null, s => s);
            OutputSchema = ValueOrDefaultFromQueryString("outputSchema", "http://www.opengis.net/cat/csw/2.0.2");
            // The default "hits" makes the processor return match counts without records.
            ResultType = ValueOrDefaultFromQueryString("resultType", "hits");
            ElementNames = ValueOrDefaultFromQueryString("elementName", null,
                s => new List<String>(s.Split(',')));
            // Example: "title:A,date:D" becomes ["title asc", "date desc"]; entries without a :A
            // or :D suffix pass through unchanged.
            SortOrder = ValueOrDefaultFromQueryString("SortBy", new List<String>(),
                s =>
                {
                    var splitResult = s.Split(',');
                    for (int counter = 0; counter < splitResult.Length; counter++)
                    {
                        if (splitResult[counter].EndsWith(":A"))
                            splitResult[counter] = splitResult[counter].Substring(0, splitResult[counter].Length - 2) + " asc";
                        if (splitResult[counter].EndsWith(":D"))
                            splitResult[counter] = splitResult[counter].Substring(0, splitResult[counter].Length - 2) + " desc";
                    }
                    return new List<String>(splitResult);
                }
                );
        }

        private GetRecordsOutputFormat GetOutputFormat(string outputFormat)
        {
            // Lower-casing makes the match case-insensitive.
            switch (outputFormat.ToLower())
            {
                case "application/catalogdata":
                {
                    return GetRecordsOutputFormat.ApplicationCatalogData;
                }
                case "application/xml":
                {
                    return GetRecordsOutputFormat.ApplicationXml;
                }
                default:
                {
                    throw new StreamerException(string.Format(System.Globalization.CultureInfo.InvariantCulture, Localization.L._("StreamingCSW_OutputFormatNotSupported"), outputFormat), ogcCode: "InvalidParameterValue", locator: "OutputFormat");
                }
            }
        }

        private void ParsePostRequest(HttpContext context)
        {
            // Only a Query whose typeNames attribute is exactly csw:Record is searched; an
            // ogc:Filter under its Constraint becomes the structured filter.
            var constraintNode = PostDocument.SelectSingleNode("csw:GetRecords/csw:Query[@typeNames='csw:Record']/csw:Constraint/ogc:Filter", NSManager);

            if (constraintNode == null)
            {
                var node = PostDocument.SelectSingleNode("csw:GetRecords/csw:Query[@typeNames='csw:Record']/csw:Constraint", NSManager);

                if (node != null)
                {
                    // When no ogc:Filter was found, a Constraint whose first child is named Filter
                    // outside the CSW 2.0.2 namespace fails; any other child passes without
                    // becoming a filter.
                    if (node.FirstChild != null &&
                        (node.FirstChild.LocalName == "Filter" &&
                         node.FirstChild.NamespaceURI != "http://www.opengis.net/cat/csw/2.0.2"))
                    {
                        throw new StreamerException("Failed to parse constraint node");
                    }
                }
            }

            var catalogQueryNode =
                PostDocument.SelectSingleNode(
                    "csw:GetRecords/csw:Query[@typeNames='csw:Record']/csw:Constraint/sfs:CatalogQuery",
                    NSManager);

            // A sfs:CatalogQuery takes precedence over an OGC filter when both are present.
            if (catalogQueryNode != null)
            {
                _catalogQuery = catalogQueryNode.InnerText;
            }
            else if (constraintNode != null)
            {
                Query = new FilterFactory(constraintNode);
            }

            // Each call passes either an XPath or a name, with the other null, and the defaults
            // match those of the GET path.
            OutputFormat =
                GetOutputFormat(ValueOrDefaultFromPostBody(null, "outputFormat",
                    "application/xml", s => s));
            ElementSetName = ValueOrDefaultFromPostBody("//csw:Query/csw:ElementSetName", null,
                "full", s => s);
            MaxRecords = ValueOrDefaultFromPostBody(null, "maxRecords",
                10, s => Int32.Parse(s));
            StartPosition = ValueOrDefaultFromPostBody(null, "startPosition",
                1, s => Int32.Parse(s));
            RequestedTypes = ValueOrDefaultFromPostBody(null, "requestedTypes",
                null, s => s);
            RequestedTag = ValueOrDefaultFromPostBody(null, "requestedTag",
                null, s => s);
            OutputSchema = ValueOrDefaultFromPostBody(null, "outputSchema",
                "http://www.opengis.net/cat/csw/2.0.2", s => s);
            ResultType = ValueOrDefaultFromPostBody(null, "resultType",
                "hits", s => s);
            // Collected from every csw:ElementName; an empty list is set back to null so that both
            // paths express "no element names" the same way.
            ElementNames = new List<string>();
            ValueOrDefaultFromPostBody("//csw:Query/csw:ElementName",
                node => ElementNames.Add(node.InnerText));
            if (ElementNames.Count == 0)
            {
                ElementNames = null;
            }

            SortOrder = new List<string>();
            FilterToCatalogMapper mapper = new FilterToCatalogMapper();
            ValueOrDefaultFromPostBody("//csw:Query/ogc:SortBy/ogc:SortProperty",
                node =>
                {
                    // A SortProperty without ogc:PropertyName makes InnerText throw on null; the
                    // name is mapped to a catalog field, and a missing SortOrder means ascending,
                    // so dc:title with DESC yields the mapped field followed by " desc".
                    var propertyField = node.SelectSingleNode("ogc:PropertyName", NSManager).InnerText;
                    var sortOrder = node.SelectSingleNode("ogc:SortOrder", NSManager)?.InnerText ?? "ASC";
                    SortOrder.Add(mapper[propertyField] + " " + sortOrder.ToLowerInvariant());
                });

        }
    }
}
