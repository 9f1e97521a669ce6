/*
 * Base for WFS processors, supporting versions 1.0.0 and 1.1.0. For 1.0.0 requests, HandleError
 * writes the error as an OGC ServiceExceptionReport with the message in CDATA; other versions use
 * the base handler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS
{
    public abstract class WFSRequestProcessor : RequestProcessor
    {
        public static readonly Version Version_1_1_0 = new Version(1, 1, 0);
        public static readonly Version Version_1_0_0 = new Version(1, 0, 0);

        protected override List<Version> SupportedVersionList { get { return _supportedVersions; } }

        public WFSRequestProcessor(HttpContext context, Version version, string postBodyString) : base(context, version, postBodyString) { }

        /// <summary>
        /// Static initializers run in text order, so this list must stay below the Version fields;
        /// placed above them, it would hold nulls.
        /// </summary>
        static System.Collections.Generic.List<Version> _supportedVersions = new System.Collections.Generic.List<Version>(new Version[] {Version_1_0_0, Version_1_1_0});

        public override async Task HandleError(StreamerException ex)
        {
            if (Version == Version_1_0_0)
            {
                Context.Response.ContentType = "text/xml";
                // Each "]]>" in the message is split across two CDATA sections so it cannot end
                // the section early: "a]]>b" becomes "a]]]]><![CDATA[>b".
                string output = String.Format(CultureInfo.InvariantCulture, 
                    @"<ServiceExceptionReport version='1.2.0' xmlns='http://www.opengis.net/ogc'>
                                        <ServiceException code='{1}' locator='{2}'>
                                            <![CDATA[{0}]]>
                                        </ServiceException>
                                    </ServiceExceptionReport>",
                                        ex.Message.Replace("]]>", "]]]]><![CDATA[>"), ex.OGCCode, ex.Locator);
                await Context.Response.WriteAsync(output);
                return;
            }
            await base.HandleError(ex);
        }
    }
}
