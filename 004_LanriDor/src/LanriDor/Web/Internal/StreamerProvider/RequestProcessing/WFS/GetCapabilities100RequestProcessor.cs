/*
 * Answers a WFS 1.0.0 GetCapabilities request by filling a capabilities template from resources.
 * The server title and name are XML-escaped, the public access URL and version are inserted, and
 * [Features] is replaced by a list built from the requested layers. Each permitted layer can
 * expand to several names through GetXMLEscapedLayerNames. Each name becomes one FeatureType
 * element with name, title, SRS, editing operations, a lat/long bounding box, and optional
 * metadata and category entries. A failure while building one feature type is logged, and only
 * that entry is left out.
 */
using Microsoft.AspNetCore.Http;
using LanriDor.Settings;
using IxvaTo.Common.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using static LanriDor.Web.Internal.AuthProvider.ConnectSG;
using static LanriDor.Settings.SFSSettings;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS
{
    public class GetCapabilities100RequestProcessor : WFSRequestProcessor
    {
        /// <summary>
        /// The title sits inside CDATA, so its text needs no escaping; the names passed in come
        /// from GetXMLEscapedLayerNames.
        /// </summary>
        private const string FEATURE_TYPE_TEMPLATE = "<Name>{0}</Name><Title><![CDATA[{1}]]></Title>";
        private const string METADATA_TEMPLATE = "<MetadataURL type='TC211' format='XML'>{0}/streamer.ashx?request=GetLayerExBaseInfo&amp;typename={1}</MetadataURL>";
        private const string LATLONG_BBOX_TEMPLATE = "<LatLongBoundingBox minx='{0}' miny='{1}' maxx='{2}' maxy='{3}'/>";
        private const string LAYER_CATEGORY_TEMPLATE = "<LayerCategory id='{0}' name='{1}' orderValue='{2}' fullPath='{3}' />";
        private const string SRS_TEMPLATE = "<SRS>{0}</SRS>";
        private const string TRANSACTION_OPERATIONS = "<Operations><Insert/><Update/><Delete/><Lock/></Operations>";

        public GetCapabilities100RequestProcessor(HttpContext context, Version version, string postBodyString) : base(context, version, postBodyString)
        {
        }

        public async override Task HandleRequest()
        {
            string retVal = LanriDor.Web.Properties.Resources.wfscapabilities100;
            String permanentToken = GetPermanentToken(Context);
            
            retVal = retVal.Replace("[ServerTitle]", (new XText(SFSSettings.Instance.ServerTitle)).ToString());
            retVal = retVal.Replace("[ServerName]", (new XText(SFSSettings.Instance.ServerName)).ToString());
            retVal = retVal.Replace("[PublicAccessUrl]", SFSSettings.Instance.GetPublicSiteAccessUrl(Context.Items["site"]?.ToString(), permanentToken));
            retVal = retVal.Replace("[SFSVersion]", SFSSettings.Instance.Version);
            retVal = retVal.Replace("[Features]", BuildFeaturesList());

            Context.Response.ContentType = "text/xml";
            await Context.Response.WriteAsync(retVal);
        }

        private string BuildFeaturesList()
        {
            StringBuilder retVal = new StringBuilder();
            WFSRequestParameters operationParameters = new WFSRequestParameters(Context, PostBodyString);
            AuthorizedLayers = operationParameters.Layers;
            String permanentToken = GetPermanentToken(Context);
            ServerSite site = SFSSettings.Instance.GetCurrentServerSite(Context);
            User user = SFSSettings.Instance.GetSGUser(Context);

            // With no permitted layers, an error is raised only when a typeName was asked for in
            // any letter case. A plain capabilities request with nothing visible yields an empty
            // feature list.
            if (operationParameters.Layers.Count == 0)
            {
                var requestParamAnyCase = IxvaTo.Common.Methods.GetRequestParamAnyCase(Context, "typeName")?.Trim();
                if (!String.IsNullOrEmpty(requestParamAnyCase))
                {
                    List<string> names = operationParameters.GetRequestedLayerNames();
                    throw new StreamerException(string.Format(Localization.L._("LayerCheckQueryPermissions"), names.Count > 0 ? ": " + names[0] : ""), "NoPermission");
                }
            }

            foreach (Layer layer in operationParameters.Layers)
            {
                String layerName = layer.Name;
                // When the typeName query matches the layer name ignoring case, the requested
                // spelling is echoed, so asking for ROADS for layer roads lists ROADS. A missing
                // typeName compares as null and keeps the layer name.
                if (layer.Name.Equals((string)Context.Request.Query["typeName"], StringComparison.CurrentCultureIgnoreCase))
                {
                    layerName = (string)Context.Request.Query["typeName"];
                }

                List<string> names = layer.GetXMLEscapedLayerNames(layerName, SFSSettings.Instance.GetCurrentServerSite(Context));
                foreach (String name in names)
                {
                    var accessUrl = SFSSettings.Instance.GetPublicSiteAccessUrl(site.Name, permanentToken);

                    // Each feature type is built in its own buffer and appended only when
                    // complete, so an exception leaves no half-written element in the result.
                    StringBuilder newFeatureType = new StringBuilder();
                    try
                    {
                        newFeatureType.Append("<FeatureType>");
                        newFeatureType.AppendFormat(CultureInfo.InvariantCulture, FEATURE_TYPE_TEMPLATE, name, layer.Title);
                        newFeatureType.AppendFormat(CultureInfo.InvariantCulture, SRS_TEMPLATE, layer.DefaultSRS);
                        if (layer.Editable)
                        {
                            newFeatureType.Append(TRANSACTION_OPERATIONS);
                        }
                        // minx and maxx come from x1 and x2, while miny is taken from y2 and maxy
                        // from y1.
                        newFeatureType.AppendFormat(CultureInfo.InvariantCulture, LATLONG_BBOX_TEMPLATE,
                            layer.BoundingBox.x1,
                            layer.BoundingBox.y2,
                            layer.BoundingBox.x2,
                            layer.BoundingBox.y1);

                        // The metadata URL is written only for layers with a nonzero suggested
                        // block size or a parent layer.
                        if (layer.SuggestedBlockSize != 0
                            || layer.ParentLayer != null)
                        {
                            // If WFS.ashx requested, do not write metadata URL
                            var path = Context.Request.Path.Value;
                            // The check is ordinal and case-sensitive. A null path makes the
                            // comparison false, so no metadata URL is written then either.
                            if (path?.IndexOf("wfs.ashx", StringComparison.Ordinal) == -1)
                            {
                                // typename carries the URL-encoded layerName, not the escaped name
                                // from the inner loop.
                                newFeatureType.AppendFormat(CultureInfo.InvariantCulture, METADATA_TEMPLATE, accessUrl, HttpUtility.UrlEncode(layerName));
                            }
                        }

                        // The second argument is true for an anonymous request. A layer without a
                        // category yields empty id, name and order attributes, since null formats
                        // as empty. fullPath is filled only when the layer's owning site is the
                        // current site.
                        if (SFSSettings.Instance.IsCategoriesOptionAllowed(site.CatalogItem, user == null))
                        {
                            newFeatureType.AppendFormat(CultureInfo.InvariantCulture, LAYER_CATEGORY_TEMPLATE,
                            layer.CatalogItem.CategoryItem?.Id,
                            layer.CatalogItem.CategoryItem?.NameForXmlAttribute,
                            layer.CatalogItem.CategoryItem?.OrderValue,
                            layer.CatalogItem.ItemUser.Site.Id == site.CatalogItem.Id? layer.CatalogItem.CategoryItem?.PathDecodedForXmlAttribute:"");
                        }
                        newFeatureType.Append("</FeatureType>");

                        retVal.Append(newFeatureType.ToString());
                    }
                    catch (Exception exc)
                    {
                        // The error is logged with the layer's catalog description and the site
                        // name, and the loop goes on with the next name.
                        Logger.Error("Failed to build GetCapabilities description for layer " + layer.CatalogIDDescription, exc, IxvaTo.Common.Methods.GetSiteName(Context));
                    }
                }
            }
                
            return retVal.ToString();
        }
    }
}
