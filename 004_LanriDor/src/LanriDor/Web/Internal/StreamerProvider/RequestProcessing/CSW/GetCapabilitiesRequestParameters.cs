/*
 * Reads the optional AcceptVersions and sections parameters of a CSW GetCapabilities request from
 * the query string. Only GET requests are parsed; for any other request both lists stay null,
 * which the processor treats as no version check and no section filtering.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Microsoft.AspNetCore.Http;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW
{
    public class GetCapabilitiesRequestParameters : CSWRequestParameters
    {
        public GetCapabilitiesRequestParameters(HttpContext context, String postBodyString)
            : base(context, postBodyString)
        {
            ParseContext(Context);
        }

        public List<Version> AcceptVersions { get; set; }
       
        public List<string> Sections { get; set; }
        private void ParseContext(HttpContext context)
        {
            if (IsGetRequest) {
                ParseGetRequest(context);
            }
        }

        private void ParseGetRequest(HttpContext context)
        {


            // A list such as "2.0.2,2.0.0" becomes two Version objects, and an entry that is not a
            // version makes the Version constructor throw.
            AcceptVersions = ValueOrDefaultFromQueryString("AcceptVersions", new List<string>(),
                s => new List<String>(s.Split(','))).ConvertAll<Version>(s => new Version(s));
            if (Context.Request.Query["sections"].Count > 0)
            {
                Sections = ValueOrDefaultFromQueryString("sections", new List<string>(),
                s => new List<String>(s.Split(',')));
                // Filter_Capabilities is added to whatever sections were asked for, so that
                // element always survives the processor's section filtering.
                Sections.Add("Filter_Capabilities");
            }
        }

    }
}
