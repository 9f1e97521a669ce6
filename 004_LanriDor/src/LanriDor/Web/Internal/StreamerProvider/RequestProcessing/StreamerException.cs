/*
 * Turns a request failure into an OGC OWS exception report and writes it to an HTTP response. The
 * constructors chain into the three-argument one, so a bare message gets the generic code and an
 * empty locator. ToXml builds the report text, and RenderToHttpContext sets the status and content
 * type before writing that text. ServiceType must be set before rendering for it to change the
 * status code.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using System.Globalization;
using System.Security.Principal;
using System;
using IxvaTo.Common;
using Microsoft.Extensions.Logging;


namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing
{
    /// <summary>
    /// Models a Streamer Exception
    /// </summary>
    public class StreamerException : Exception
    {
        /// <summary>
        /// OGC Code
        /// </summary>
        public string OGCCode { get; private set; }
        /// <summary>
        /// Locator
        /// </summary>
        public string Locator { get; private set; }

        /// <summary>
        /// <see cref="ServiceType"/>
        /// </summary>
        public ServiceType ServiceType { get; set; }

        /// <summary>
        /// CTOR
        /// </summary>
        /// <param name="msg"></param>
        public StreamerException(string msg)
            : this(msg, null)
        {
        }

        /// <summary>
        /// CTOR
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="ogcCode"></param>
        public StreamerException(string msg, string ogcCode)
            : this(msg, ogcCode, string.Empty)
        {
        }

        /// <summary>
        /// CTOR
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="ogcCode"></param>
        /// <param name="locator"></param>
        public StreamerException(string msg, string ogcCode, string locator)
            : base(msg)
        {
            // A null code becomes the generic OWS code, so the exceptionCode attribute is not left
            // blank by a null; an empty string passes through unchanged.
            OGCCode = ogcCode ?? "NoApplicableCode";
            Locator = locator;
        }

        /// <summary>
        /// Convert to Xml
        /// </summary>
        /// <returns></returns>
        public string ToXml()
        {
            // The message goes inside a CDATA section, so any "]]>" in it is split across two
            // sections to stop it closing the first one early: "a]]>b" becomes
            // "a]]]]><![CDATA[>b", which a parser reads back as "a]]>b".
            return string.Format(CultureInfo.InvariantCulture,
@"<ExceptionReport version='1.0.0' xmlns='http://www.opengis.net/ows' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'
                                        xsi:schemaLocation='http://www.opengis.net/ows http://schemas.opengis.net/ows/1.0.0/owsExceptionReport.xsd'>
                                        <Exception exceptionCode='{1}' locator='{2}'>
                                            <ExceptionText><![CDATA[{0}]]></ExceptionText>
                                        </Exception>
                                    </ExceptionReport>", Message.Replace("]]>", "]]]]><![CDATA[>"), OGCCode, Locator);
        }

        /// <summary>
        /// Render to Http contect
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async Task RenderToHttpContext(HttpContext context)
        {
            // Only WMTS requests get status 501; other service types keep whatever status the
            // response already has.
            if (ServiceType == ServiceType.WMTS)
            {
                context.Response.StatusCode = 501;
            }

            // Status and content type are set before the body is written, because headers cannot
            // change once the response has started.
            context.Response.ContentType = @"text/xml";
            await context.Response.WriteAsync(ToXml());
        }
    }
}
