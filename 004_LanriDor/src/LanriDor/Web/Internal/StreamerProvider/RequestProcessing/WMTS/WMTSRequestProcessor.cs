/*
 * Base for WMTS request processors. It fixes the supported version list to 1.0.0 and reports every
 * StreamerException as an HTTP 501 response whose text/xml body is the exception's XML.
 */
using Microsoft.AspNetCore.Http;
using LanriDor.Settings;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using IxvaTo.Common;
using LanriDor.Web.Properties;


namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WMTS
{
    public abstract class WMTSRequestProcessor : RequestProcessor
    {
        public static readonly Version Version_1_0_0 = new Version(1, 0, 0);

        public WMTSRequestProcessor(Microsoft.AspNetCore.Http.HttpContext context, Version version, string postBodyString)
            : base(context, version, postBodyString)
        {
        }

        protected override List<Version> SupportedVersionList
        {
            // A new list is built on each read, so changes to a returned list do not affect later
            // reads.
            get { return new List<Version>() {
                            Version_1_0_0, }; }
        }
        public async override Task HandleError(StreamerException ex)
        {
            Context.Response.StatusCode = (int)HttpStatusCode.NotImplemented;
            Context.Response.ContentType = "text/xml";
            await Context.Response.WriteAsync(ex.ToXml());
        }
    }
}
