/*
 * Builds the CSW GetCapabilities response from an embedded template. It checks version negotiation
 * against the processor's own Version and fills the template placeholders with server settings.
 * The site access URL it inserts carries the caller's permanent token. The filled text is parsed
 * as XML, and when sections were requested only the matching top-level elements are kept before
 * the document is written.
 */
using System;
using System.Xml;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using System.Xml.Linq;
using LanriDor.Settings;
using LanriDor.Web.Internal.AuthProvider;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW
{
    public class GetCapabilitiesRequestProcessor : CSWRequestProcessor
    {
        public GetCapabilitiesRequestProcessor(HttpContext context, Version version, String postBodyString)
            : base(context, version, postBodyString)
        {

        }

        public async override Task HandleRequest()
        {
            var requestParameters = new GetCapabilitiesRequestParameters(Context, PostBodyString);
            
            AuthorizedLayers = requestParameters.Layers;
            // A missing or empty AcceptVersions list skips negotiation; otherwise the processor's
            // version must be among them, or VersionNegotiationFailed is raised.
            if (requestParameters.AcceptVersions != null && requestParameters.AcceptVersions.Count > 0) {
                if (!requestParameters.AcceptVersions.Contains(Version)) {
                    throw new StreamerException(Localization.L._("StreamingCSW_VersionNotSupported"), "VersionNegotiationFailed");
                }
            }

            string response = Properties.Resources.cswcapabilities202;
            var key = ConnectSG.GetPermanentToken(Context);
            // Title and name pass through XText so characters such as < and & are escaped before
            // substitution; the URL and version are inserted unchanged.
            response = response.Replace("[ServerTitle]", new XText(SFSSettings.Instance.ServerTitle).ToString());
            response = response.Replace("[ServerName]", new XText(SFSSettings.Instance.ServerName).ToString());
            response = response.Replace("[PublicAccessUrl]", SFSSettings.Instance.GetPublicSiteAccessUrl(Context.Items["site"]?.ToString(), key));
            response = response.Replace("[SFSVersion]", SFSSettings.Instance.Version);
            var doc = new XmlDocument();
            doc.LoadXml(response);

            if (requestParameters.Sections != null) {
                int counter = 0;
                // The index advances only when a node is kept, because removing a child shifts the
                // next one into the same position.
                while (counter < doc.DocumentElement.ChildNodes.Count) {
                    var childNode = doc.DocumentElement.ChildNodes[counter];
                    // Sections are matched on the element's local name with an exact,
                    // case-sensitive comparison.
                    if (!requestParameters.Sections.Contains(childNode.LocalName)) {
                        doc.DocumentElement.RemoveChild(childNode);
                    } else {
                        counter++;
                    }
                }

            }
            Context.Response.ContentType = "text/xml";
            await Context.Response.WriteAsync(doc.OuterXml);
        }
    }
}
