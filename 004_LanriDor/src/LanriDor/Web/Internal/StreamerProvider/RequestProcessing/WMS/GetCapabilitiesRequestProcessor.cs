/*
 * Builds a WMS GetCapabilities XML response. It picks a version-specific document template, fills
 * its bracketed placeholders from settings and request values, and inserts one Layer element per
 * servable layer, either flat or nested by category. The request path "/wms_capabilities" (any
 * case) selects the tgate variant: that variant rejects 1.1.1 and skips placeholder filling except
 * for the feature list. The query flag arcgis=1 changes several steps: server naming, the token,
 * skipping non lat/lon layers, and omitting elevation entries. The finished text is parsed as XML
 * before it is written, so malformed output throws instead of reaching the client.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Web;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Serialization;

using Microsoft.AspNetCore.Http;


using LanriDor.Settings;
using LanriDor.SFSDataAdapters;
using LanriDor.Web.Internal.AuthProvider;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Context = Microsoft.AspNetCore.Http.HttpContext;
using LanriDor.Web.Properties;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WMS
{
    public class GetCapabilitiesRequestProcessor : WMSRequestProcessor
    {
        private const string FEATURE_TYPE_TEMPLATE = "<Name>{0}</Name><Title>{1}</Title>";
        /// <summary>
        /// Only four placeholders are present, so the resolution arguments passed with this
        /// template are ignored by string.Format.
        /// </summary>
        private const string LATLONG_BBOX_TEMPLATE = "<LatLonBoundingBox minx='{0}' miny='{1}' maxx='{2}' maxy='{3}'/>";
        private const string LAYER_CATEGORY_START_TEMPLATE = "<Layer><Title>{0}</Title>";
        private const string LAYER_CATEGORY_END_TEMPLATE = "</Layer>";
        private const string BBOX_TEMPLATE = "<BoundingBox SRS='{0}' minx='{1}' miny='{2}' maxx='{3}' maxy='{4}' resx='{5}' resy='{6}'/>";
        /// <summary>
        /// Swaps the x and y arguments for CRSs whose axes run latitude-first. Given (srs, x1, y2,
        /// x2, y1), it writes minx=y2, miny=x1, maxx=y1, maxy=x2.
        /// </summary>
        private const string BBOX_TEMPLATE_XY_REVERSED = "<BoundingBox SRS='{0}' minx='{2}' miny='{1}' maxx='{4}' maxy='{3}' resx='{5}' resy='{6}'/>";
        private const string SRS_111_TEMPLATE = "<SRS>{0}</SRS>";
        private const string SRS_130_TEMPLATE = "<CRS>{0}</CRS>";
        /// <summary>
        /// Receives arguments in the order (x1, y2, x2, y1, resx, resy), so west=x1, south=y2,
        /// east=x2 and north=y1.
        /// </summary>
        private const string LATLONG_GEOGRAPHICAL_BBOX_TEMPLATE = @"<EX_GeographicBoundingBox>
                <resx>{4}</resx>
                <resy>{5}</resy>
                <westBoundLongitude>{0}</westBoundLongitude>
                <eastBoundLongitude>{2}</eastBoundLongitude>
                <southBoundLatitude>{1}</southBoundLatitude>
                <northBoundLatitude>{3}</northBoundLatitude>
            </EX_GeographicBoundingBox>";

        public GetCapabilitiesRequestProcessor(HttpContext context, Version version, string postBodyString)
            : base(context, version, postBodyString)
        { }

        public override async Task HandleRequest()
        {
            var isTgateCapabilites = Context.Request.Path.Value?.ToLower() == "/wms_capabilities";

            // The same layer list is parsed again in BuildFeaturesList; here it only decides
            // server naming and whether template layer blocks are stripped.
            List<Layer> layers = new WMSRequestParameters(Context, PostBodyString).Layers;

            this.AuthorizedLayers = layers;

            // return WMS 1.1.1 GetCapabilities
            string capabilities = string.Empty;
            if (Version == Version_1_1_1)
            {
                if (!isTgateCapabilites)
                {
                    capabilities = Resources.wmscapabilities111;
                }
                else
                {
                    // The tgate capabilities exist only for 1.3.0, so a 1.1.1 tgate request fails
                    // with the BadVersion code.
                    throw new StreamerException(String.Format(CultureInfo.CurrentCulture, "version " + this.Version?.ToString() + " not compatible to tgate GetCapabilities request"), "BadVersion");
                }
            }
            else
            {
                if (!isTgateCapabilites)
                {
                    capabilities = Resources.wmscapabilities130;
                }
                else
                {
                    capabilities = Resources.wmscapabilities130_tgate;
                }
            }

            string features;

            if (!isTgateCapabilites)
            {
                var isArcGISRequest = (string)Context.Request.Query["arcgis"] == "1";
                if (isArcGISRequest && layers.Count == 1)
                {
                    // For an ArcGIS request with exactly one layer, the raw layers query value
                    // becomes both title and name; XText.ToString escapes it for XML text.
                    var requestedLayerForXml = new XText((string)Context.Request.Query["layers"] ?? string.Empty).ToString();
                    capabilities = capabilities.Replace("[ServerTitle]", requestedLayerForXml);
                    capabilities = capabilities.Replace("[ServerName]", requestedLayerForXml);
                }
                else
                {
                    // With no layers the server title is left empty, but the server name is still
                    // filled in.
                    capabilities = capabilities.Replace("[ServerTitle]", layers.Count > 0 ? new XText(SFSSettings.Instance.ServerTitle).ToString() : "");
                    capabilities = capabilities.Replace("[ServerName]", new XText(SFSSettings.Instance.ServerName).ToString());
                }
                var tokenFromHeader = ConnectSG.GetPermanentToken(Context);

                if (isArcGISRequest)
                {
                    if (layers.Count == 0)
                    {
                        // Greedy match from the first <layer> to the last </layer>,
                        // case-insensitive, so every layer block in the template is removed when
                        // nothing can be listed.
                        capabilities = Regex.Replace(capabilities, @"<layer>[\s\S]+(?=<\/layer>)<\/layer>", "", RegexOptions.IgnoreCase);
                    }
                    // The cookie is read only when no header token was found. When a header token
                    // is present, token stays null and the placeholder becomes empty.
                    string token = null;
                    // if no token passed via header, check if token is available in cookie
                    if (string.IsNullOrEmpty(tokenFromHeader))
                    {
                        // token cookie could be existing but empty (!)
                        token = Context.Request.Cookies["SGAuth"]?.ToString();
                    }
                    capabilities = capabilities.Replace("[SGToken]", string.IsNullOrEmpty(token) ? "" : "token=" + token);
                }
                else
                {
                    capabilities = capabilities.Replace("[SGToken]", "");
                }

                capabilities = capabilities.Replace("[SFSVersion]", SFSSettings.Instance.Version);
                // The public URL is built from the site stored in Context.Items and the header
                // token, then gets the streamer handler path with a trailing "?" so query
                // parameters can be appended.
                capabilities = capabilities.Replace(
                    "[PublicAccessUrl]",
                    SFSSettings.Instance
                            .GetPublicSiteAccessUrl(Context.Items["site"]?.ToString(), tokenFromHeader) +
                    "/streamer.ashx?");
            }

            // Features are inserted after all other placeholders are replaced, so bracketed text
            // inside layer names or titles is never treated as a placeholder.
            features = BuildFeaturesList();
            capabilities = capabilities.Replace("[Features]", features);

            // emit the capabilies to the client
            if (Version == Version_1_1_1)
            {
                Context.Response.ContentType = "application/vnd.ogc.wms_xml";
            }
            else
            {
                Context.Response.ContentType = "text/xml";
            }

            if (isTgateCapabilites)
            {
                Context.Response.Headers["Server"] = new[] { "TerraGate" };
            }

            // Parsing and re-serialising checks that the built text is well-formed XML (otherwise
            // an exception is thrown before anything is written) and reformats it.
            XDocument doc = XDocument.Parse(capabilities);
            await Context.Response.WriteAsync(doc.ToString());
        }

        /// <summary>
        /// Returns the concatenated Layer elements that replace [Features]. It uses the category
        /// tree when categories are allowed for the current site's catalog item and user; otherwise
        /// it emits the layers in list order.
        /// </summary>
        private string BuildFeaturesList()
        {
            var isTgateCapabilites = Context.Request.Path.Value?.ToLower() == "/wms_capabilities";

            var result = new StringBuilder();

            List<Layer> layers = new WMSRequestParameters(Context, PostBodyString).Layers;

            this.AuthorizedLayers = layers;

            var isArcgisRequest = (string)Context.Request.Query["arcgis"] == "1";

            ServerSite currentSite = SFSSettings.Instance.GetCurrentServerSite(Context);

            var currentUser = SFSSettings.Instance.GetSGUser(Context);

            // The second argument tells the settings whether the request is anonymous (no user).
            if (SFSSettings.Instance.IsCategoriesOptionAllowed(currentSite.CatalogItem, currentUser == null))
            {
                var categoriesTree = SFSSettings.Instance.GetCategoriesTree(layers);
                BuildElementsByCategories(categoriesTree, result, isArcgisRequest, currentSite, currentUser);
            }
            else
            {
                foreach (var layer in layers)
                {
                    HandleLayerElement(result, isArcgisRequest, currentSite, currentUser, layer);
                }
            }
            return result.ToString();
        }

        private void HandleLayerElement(StringBuilder result, bool isArcgisRequest, ServerSite currentSite, LanriDor.Settings.User currentUser, Layer layer)
        {
            // ArcGIS clients get only lat/lon layers; any other layer produces no output at all.
            if (isArcgisRequest && !layer.IsLatLon)
            {
                return;
            }
            // outputs the actual layer
            var nameForXmlList = new List<string> { layer.Name };
            // Non-ArcGIS requests may expand one layer into several XML-escaped names for the
            // current site, and each name gets its own entries.
            if (!isArcgisRequest)
            {
                nameForXmlList = layer.GetXMLEscapedLayerNames(layer.Name, SFSSettings.Instance.GetCurrentServerSite(this.Context));
            }
            foreach (var nameForXml in nameForXmlList)
            {
                string pre, post, extention;

                SetNameParts(nameForXml, layer.ID, out pre, out post, out extention);

                // Builds a readable title. For example, name "roads_a.7" with CatalogId 7 and
                // layer ID ending in ".tbp" gives "roads_a 7", then "roads_a 7 tbp", then "roads a
                // 7 tbp".
                var title = nameForXml.Replace("." + layer.CatalogId.ToString(), " " + layer.CatalogId.ToString());
                title += extention == "" ? "" : " " + extention;
                title = title.Replace("_", " ");   // "_" affects visualization

                const string format = "{0}.{1}{2}";

                // Each name yields an imagery entry "pre.I" plus the extension suffix (for example
                // "roads_a.7.I.tbp"). Non-ArcGIS requests also get an "E" elevation entry.
                result.Append(BuildLayerElement(string.Format(format, pre, "I", post), title + " (Imagery)", layer, currentSite, currentUser));
                if (!isArcgisRequest)
                {
                    result.Append(BuildLayerElement(string.Format(format, pre, "E", post), title + " (Elevation)", layer, currentSite, currentUser));
                }
            }
        
        }

        /// <summary>
        /// Walks the category tree depth-first. Each non-root branch (non-empty Path) is wrapped in
        /// its own titled Layer element; child categories are emitted before the branch's own
        /// layers, so nesting in the XML follows the tree.
        /// </summary>
        private void BuildElementsByCategories(CategoryBranch categoryBranch, StringBuilder result, bool isArcgisRequest, ServerSite currentSite, LanriDor.Settings.User currentUser)
        {
            if (categoryBranch.Path != "")
            {
                result.AppendFormat(CultureInfo.InvariantCulture, LAYER_CATEGORY_START_TEMPLATE,
                    Catalog.Model.Category.GetNameForXmlAttribute(Catalog.Model.Category.DecodeCategoryName(categoryBranch.Name)));
            }

            foreach (var childBranch in categoryBranch.CategoryBranches)
            {
                BuildElementsByCategories(childBranch, result, isArcgisRequest, currentSite, currentUser);
            }

            foreach (var layer in categoryBranch.CurrentCatergoryLayers)
            {
                HandleLayerElement(result, isArcgisRequest, currentSite, currentUser, layer);
            }

            if (categoryBranch.Path != "")
            {
                result.AppendFormat(CultureInfo.InvariantCulture, LAYER_CATEGORY_END_TEMPLATE);
            }
        }


        /// <summary>
        /// Splits a layer name into the parts used for WMS layer names. pre is always the whole
        /// name, and post is "." plus the extension when the layer ID ends in .mpt, .tbp or .cpt
        /// (any case); otherwise post and extention are empty.
        /// </summary>
        public static void SetNameParts(string nameForXml, string layerId, out string pre, out string post, out string extention)
        {
            pre = nameForXml;
            post = "";
            extention = "";
            // The checks are independent but a string can end with only one of these suffixes, so
            // at most one extension is ever set.
            if (layerId.ToLower().EndsWith(".mpt"))
            {
                extention = "mpt";
            }
            if (layerId.ToLower().EndsWith(".tbp"))
            {
                extention = "tbp";
            }
            if (layerId.ToLower().EndsWith(".cpt"))
            {
                extention = "cpt";
            }
            if (extention != "")
            {
                post = "." + extention;
            }
        }

        /// <summary>
        /// Returns one complete Layer element, or an empty string when anything inside fails.
        /// Because output goes to a local builder, a failure never leaves a half-written element in
        /// the feature list.
        /// </summary>
        private string BuildLayerElement(string name, string title, Layer layer, ServerSite site, LanriDor.Settings.User user)
        {
            var result = new StringBuilder();
            try
            {
                result.Append("<Layer>");
                result.AppendFormat(FEATURE_TYPE_TEMPLATE, SafeForXml(name), SafeForXml(title));

                string templ = string.Empty;
                if (Version == Version_1_1_1)
                {
                    templ = SRS_111_TEMPLATE;

                }
                else
                {
                    templ = SRS_130_TEMPLATE;
                }
                foreach (string supportedSrs in layer.SupportedSRS)
                {
                    result.AppendFormat(templ, supportedSrs);
                }


                // Lat/lon layers also advertise CRS:84 in addition to their listed SRS values.
                if (layer.IsLatLon)
                {
                    result.AppendFormat(templ, "CRS:84");
                }

                // When no lat/lon box is available, the whole world is used. LayerBlock(-180, 90,
                // 180, -90) is written as minx -180, miny -90, maxx 180, maxy 90.
                var latLonBoundingBox =
                    (LayerBlock) ((layer.CatalogItem.SourceGeoInformation.Projection.IsLatLon ? layer.BoundingBox : layer.LatLonBoundingBox) ??
                                  new LayerBlock(-180, 90, 180, -90, true));

                // For lat/lon source projections the layer box is already geographic; for others
                // the original native-projection box is used with the layer's first SRS.
                var boundingBox = layer.CatalogItem.SourceGeoInformation.Projection.IsLatLon ? layer.BoundingBox : layer.BoundingBoxOriginal;
                // Resolution falls back to "0" when the layer has no WMS resolution property.
                var resolutionX = layer.Properties.ContainsKey(LayerProperties.WMS_ResolutionX) ? layer.Properties[LayerProperties.WMS_ResolutionX] : "0";
                var resolutionY = layer.Properties.ContainsKey(LayerProperties.WMS_ResolutionY) ? layer.Properties[LayerProperties.WMS_ResolutionY] : "0";
                if (Version == Version_1_3_0)
                {
                    result.AppendFormat(CultureInfo.InvariantCulture, LATLONG_GEOGRAPHICAL_BBOX_TEMPLATE, latLonBoundingBox.x1, latLonBoundingBox.y2, latLonBoundingBox.x2, latLonBoundingBox.y1, resolutionX, resolutionY);
                }

                if (Version == Version_1_1_1)
                {
                    result.AppendFormat(CultureInfo.InvariantCulture, LATLONG_BBOX_TEMPLATE, latLonBoundingBox.x1, latLonBoundingBox.y2, latLonBoundingBox.x2, latLonBoundingBox.y1, resolutionX, resolutionY);
                }

                var srs = layer.SupportedSRS.Count == 0 ? "CRS:84" : layer.SupportedSRS[0];
                var isReversed = UIBase.Projection.IsCoordinatesReversedInCrsUnits(srs ?? string.Empty);
                var isArcGISRequest = (string)this.Context.Request.Query["arcgis"] == "1";

                // Because == binds tighter than &, this reads (1.3.0 & reversed) && not ArcGIS, so
                // ArcGIS clients always get x-first order.
                var template = Version == Version_1_3_0 & isReversed && !isArcGISRequest ? BBOX_TEMPLATE_XY_REVERSED : BBOX_TEMPLATE;
                result.AppendFormat(CultureInfo.InvariantCulture, template, srs, boundingBox.x1, boundingBox.y2, boundingBox.x2, boundingBox.y1, resolutionX, resolutionY);

                result.Append(LAYER_CATEGORY_END_TEMPLATE);
            }
            catch (Exception ex)
            {
                // Logging and returning empty drops only this layer from the capabilities; the
                // remaining layers are still listed.
                Logger.Error("Failed to build GetCapabilities description for layer " + layer.CatalogIDDescription, ex, IxvaTo.Common.Methods.GetSiteName(this.Context));
                return "";
            }

            return result.ToString();
        }
    }
}
