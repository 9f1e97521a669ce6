/*
 * Reads a CSW GetRecordById request from the query string: the comma-separated ids, the output
 * format and the output schema. Parsing runs in the constructor and only for GET requests; other
 * requests leave Id null and OutputFormat at the enum's default value. A missing id list, an
 * unsupported schema or an unknown format raises StreamerException with an OGC code and the
 * parameter name as locator.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW
{
    public class GetRecordByIdRequestParameters : CSWRequestParameters
    {
        public GetRecordByIdRequestParameters(HttpContext context, String postBodyString)
            : base(context, postBodyString)
        {
            ParseContext(Context);
        }

        public GetRecordByIdOutputFormat OutputFormat { get; private set; }
        public List<string> Id { get; private set; }
        public string OutputSchema { get; private set; }

        private void ParseContext(HttpContext context)
        {
            if (IsGetRequest) {
                ParseGetRequest(context);
            }
        }

        private void ParseGetRequest(HttpContext context)
        {
            // "a,b" yields two ids; the empty-list default is what lets the missing-id check below
            // fire when the parameter is absent.
            Id = ValueOrDefaultFromQueryString("id", new List<String>(),
                s => new List<String>(s.Split(',')));
            // The format is resolved before the id and schema checks, so an unknown format is
            // reported first.
            OutputFormat = GetOutputFormat(ValueOrDefaultFromQueryString("outputFormat", "application/xml"));
            OutputSchema = ValueOrDefaultFromQueryString("OutputSchema", "http://www.opengis.net/cat/csw/2.0.2");
            if (Id.Count == 0) {
                throw new StreamerException(string.Format(Localization.L._("StreamingCSW_ParameterMissing"), "Id"), ogcCode: "MissingParameterValue", locator: "Id");
            }
            // The schema must equal this URI exactly, including case.
            if (OutputSchema != "http://www.opengis.net/cat/csw/2.0.2") {
                throw new StreamerException(string.Format(Localization.L._("StreamingCSW_OutputSchemaNotSupported"), OutputSchema), ogcCode: "InvalidParameterValue", locator: "OutputSchema");
            }
        }
        private GetRecordByIdOutputFormat GetOutputFormat(string outputFormat)
        {
            // Lower-casing makes the format match case-insensitive, so "APPLICATION/XML" is
            // accepted as well.
            switch (outputFormat.ToLower()) {
                case "application/catalogdata": {
                        return GetRecordByIdOutputFormat.ApplicationCatalogData;
                    }
                case "application/xml": {
                        return GetRecordByIdOutputFormat.ApplicationXml;
                    }
                default: {
                        throw new StreamerException(string.Format(System.Globalization.CultureInfo.InvariantCulture, Localization.L._("StreamingCSW_OutputFormatNotSupported"), outputFormat), ogcCode: "InvalidParameterValue", locator: "OutputFormat");
                    }
            }
        }
    }
}
