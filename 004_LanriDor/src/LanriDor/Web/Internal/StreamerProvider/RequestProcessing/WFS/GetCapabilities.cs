/*
 * Builds the XML answer to a WFS GetCapabilities request. GetCapabilitiesRequestProcessor uses the
 * 1.0.0 processor when the request version equals Version_1_0_0, uses the 1.1.0 processor for any
 * other version, runs it, and then copies its AuthorizedLayers back. The 1.1.0 processor loads a
 * capabilities template from resources and replaces bracketed placeholders with server settings.
 * It fills [Features] with one wfs:FeatureType element per escaped name of each authorized layer.
 * A layer whose element throws while being built is logged and left out, and the rest of the
 * document is still produced.
 */
namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS
{
    using AuthProvider;
    using IxvaTo.Common;
    using IxvaTo.Common.Localization;
    using Microsoft.AspNetCore.Http;
    using LanriDor.Settings;
    using System;
    using System.Globalization;
    using System.Text;
    using System.Threading.Tasks;
    using System.Web;
    using System.Xml.Linq;
    using Catalog.Model;

    public class GetCapabilities110RequestProcessor : WFSRequestProcessor
    {   
        /// <summary>
        /// The name is inserted as given, since callers pass names already XML-escaped by
        /// GetXMLEscapedLayerNames; the title sits inside CDATA, so it is not escaped.
        /// </summary>
        private const string FEATURE_TYPE_TEMPLATE =
            "<wfs:Name>{0}</wfs:Name><wfs:Title><![CDATA[{1}]]></wfs:Title>";

        /// <summary>
        /// The ampersand is pre-escaped as &amp;amp; because the string is spliced into XML as raw
        /// text; {1} receives the URL-encoded layer name.
        /// </summary>
        private const string METADATA_TEMPLATE =
            "<wfs:MetadataURL type='TC211' format='text/xml'>{0}/streamer.ashx?request=GetLayerExBaseInfo&amp;typename={1}</wfs:MetadataURL>";

        /// <summary>
        /// BuildFeaturesList fills the lower corner with x1 and y2 and the upper corner with x2 and
        /// y1.
        /// </summary>
        private const string BBOX_TEMPLATE =
            @"<ows:WGS84BoundingBox>
                    <ows:LowerCorner>{0} {1}</ows:LowerCorner>
                    <ows:UpperCorner>{2} {3}</ows:UpperCorner>
              </ows:WGS84BoundingBox>";

        /// <summary>
        /// Values land in single-quoted attributes, so callers pass the attribute-safe forms of the
        /// category name and path.
        /// </summary>
        private const string LAYER_CATEGORY_TEMPLATE =
            @"<LayerCategory id='{0}' name='{1}' orderValue='{2}' fullPath='{3}' />";

        private const string DEFAULT_SRS_TEMPLATE =
            "<wfs:DefaultSRS>{0}</wfs:DefaultSRS>";

        private const string SRS_TEMPLATE =
            "<wfs:OtherSRS>{0}</wfs:OtherSRS>";

        private const string OUT_FORMATS_TEMPLATE =
            "<wfs:OutputFormats><wfs:Format>text/xml; subtype=gml/3.1.1</wfs:Format></wfs:OutputFormats>";

        /// <summary>
        /// Appended only for layers whose Editable flag is set.
        /// </summary>
        private const string TRANSACTION_OPERATIONS = 
            "<wfs:Operations><wfs:Operation>Insert</wfs:Operation><wfs:Operation>Update</wfs:Operation><wfs:Operation>Delete</wfs:Operation><wfs:Operation>Query</wfs:Operation><wfs:Operation>Lock</wfs:Operation></wfs:Operations>";

        public GetCapabilities110RequestProcessor(HttpContext context, Version version, string postBodyString)
            : base(context,version,postBodyString)
        {
        }
        /// <summary>
        /// HandleRequest replaces each placeholder in turn, and string.Replace changes every
        /// occurrence. Wrapping the title and name in XText and calling ToString XML-escapes
        /// characters such as &amp; and &lt;. The access URL and version are inserted as they are.
        /// BuildFeaturesList runs before anything is written, so a StreamerException from it leaves
        /// the response body untouched.
        /// </summary>
        public override async Task HandleRequest()
        {            
            var serviceCaps = Properties.Resources.wfscapabilities110;
            string token = ConnectSG.GetPermanentToken(Context);
            serviceCaps = serviceCaps.Replace("[ServerTitle]", new XText(SFSSettings.Instance.ServerTitle).ToString());
            serviceCaps = serviceCaps.Replace("[ServerName]", new XText(SFSSettings.Instance.ServerName).ToString());
            // When the request carries no "site" item, null is passed as the site name.
            serviceCaps = serviceCaps.Replace("[PublicAccessUrl]", SFSSettings.Instance.GetPublicSiteAccessUrl(Context.Items["site"] == null ? null : Context.Items["site"].ToString(), token));
            serviceCaps = serviceCaps.Replace("[SFSVersion]", SFSSettings.Instance.Version);
            serviceCaps = serviceCaps.Replace("[Features]", BuildFeaturesList());

            Context.Response.ContentType = "text/xml";
            await Context.Response.WriteAsync(serviceCaps);
        }

        /// <summary>
        /// BuildFeaturesList stores the parsed layers in AuthorizedLayers, which the dispatcher
        /// reads back afterwards. With no authorized layers and a non-blank typeName it throws
        /// NoPermission. With no authorized layers and no typeName it returns an empty string, so
        /// the capabilities list no features.
        /// </summary>
        private string BuildFeaturesList()
        {
            var sb = new StringBuilder();
            var reqParameters = new WFSRequestParameters(Context, PostBodyString);
            AuthorizedLayers = reqParameters.Layers;
            string token = ConnectSG.GetPermanentToken(Context);
            ServerSite serverSide = SFSSettings.Instance.GetCurrentServerSite(Context);
            User sgUser = SFSSettings.Instance.GetSGUser(Context);
            if (AuthorizedLayers.Count == 0)
            {
                if (!string.IsNullOrEmpty(Methods.GetRequestParamAnyCase(Context, "typeName")?.Trim()))
                {
                    var requestedLayers = reqParameters.GetRequestedLayerNames();
                    // Example: typeName=roads with nothing authorized yields the localized message
                    // with ": roads" appended; an empty requested-name list appends nothing.
                    throw new StreamerException(string.Format(Localization.L._("LayerCheckQueryPermissions"),
                            requestedLayers.Count > 0 ? ": " + requestedLayers[0] : ""), "NoPermission");
                }
            }
            foreach (var layer in AuthorizedLayers)
            {
                var layerName = layer.Name;
                // When the layer matches the query typeName, ignoring case, the requester's own
                // spelling replaces layer.Name in the output.
                if (layer.Name.Equals(Context.Request.Query["typeName"], StringComparison.CurrentCultureIgnoreCase))
                {
                    layerName = Context.Request.Query["typeName"];
                }
                var layerNames = layer.GetXMLEscapedLayerNames(layerName, SFSSettings.Instance.GetCurrentServerSite(Context));
                string accessUrl = SFSSettings.Instance.GetPublicSiteAccessUrl(Context.Items["site"] == null ? null : Context.Items["site"].ToString(), token);
                foreach (var xmlLayerName in layerNames)
                {
                    var sbFeature = new StringBuilder();
                    // Each name gets its own builder, and sb receives it only once the element is
                    // complete, so a failure midway leaves no partial XML behind.
                    try
                    {
                        sbFeature.Append("<wfs:FeatureType>");
                        sbFeature.AppendFormat(CultureInfo.InvariantCulture, FEATURE_TYPE_TEMPLATE,
                            xmlLayerName, layer.Title);
                        sbFeature.AppendFormat(CultureInfo.InvariantCulture, DEFAULT_SRS_TEMPLATE, layer.DefaultSRS);
                        // OtherSRS repeats the same DefaultSRS value.
                        sbFeature.AppendFormat(CultureInfo.InvariantCulture, SRS_TEMPLATE, layer.DefaultSRS);
                        sbFeature.Append(OUT_FORMATS_TEMPLATE);
                        sbFeature.AppendFormat(CultureInfo.InvariantCulture, BBOX_TEMPLATE,
                            layer.LatLonBoundingBox.x1, layer.LatLonBoundingBox.y2,
                            layer.LatLonBoundingBox.x2, layer.LatLonBoundingBox.y1);
                        if (layer.Editable)
                        {
                            sbFeature.Append(TRANSACTION_OPERATIONS);
                        }
                        // A metadata URL is added only when SuggestedBlockSize is nonzero and the
                        // request path lacks "wfs.ashx" (ordinal, case-sensitive). A null path
                        // makes the comparison null, which is not -1, so no URL is added.
                        if (layer.SuggestedBlockSize != 0)
                        {
                            if (Context.Request.Path.Value?.IndexOf("wfs.ashx", StringComparison.Ordinal) == -1)
                            {
                                sbFeature.AppendFormat(METADATA_TEMPLATE, accessUrl, HttpUtility.UrlEncode(layerName));
                            }
                        }
                        // sgUser == null is passed as the anonymous flag. The category fields use
                        // ?. so a layer without a category gets empty attributes. fullPath is
                        // filled only when the layer owner's site is the current server site.
                        if (SFSSettings.Instance.IsCategoriesOptionAllowed(serverSide.CatalogItem, sgUser == null))
                        {
                            sbFeature.AppendFormat(CultureInfo.InvariantCulture,
                                LAYER_CATEGORY_TEMPLATE,
                                layer.CatalogItem.CategoryItem?.Id,
                                layer.CatalogItem.CategoryItem?.NameForXmlAttribute,
                                layer.CatalogItem.CategoryItem?.OrderValue,
                                (layer.CatalogItem.ItemUser.Site.Id == serverSide.CatalogItem.Id ? layer.CatalogItem.CategoryItem?.PathDecodedForXmlAttribute : ""));
                        }
                        sbFeature.Append("</wfs:FeatureType>");
                        sb.Append(sbFeature.ToString());
                    }
                    catch (Exception exc)
                    {
                        Logger.Error("Failed to build GetCapabilities description for layer " + layer.CatalogIDDescription, exc, siteName:Methods.GetSiteName(Context));
                    }
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Chooses the version-specific capabilities processor and delegates to it.
    /// </summary>
    public class GetCapabilitiesRequestProcessor : WFSRequestProcessor
    {         
        public GetCapabilitiesRequestProcessor(HttpContext context, Version version, string postBodyString)
            : base(context, version, postBodyString)
        {
        }
        public override async Task HandleRequest()
        {
            WFSRequestProcessor processor;
            if (Version == Version_1_0_0)
            {
                processor = new GetCapabilities100RequestProcessor(Context, Version, PostBodyString);
            }
            else
            {
                processor = new GetCapabilities110RequestProcessor(Context, Version, PostBodyString);
            }
            await processor.HandleRequest();
            // This copy runs after HandleRequest because the 1.1.0 processor sets AuthorizedLayers
            // only while building its feature list.
            AuthorizedLayers = processor.AuthorizedLayers;
        }
    }
}
