/*
 * Builds the mesh capabilities document by filling placeholders in an embedded XML template with
 * server settings and a layer list. The server title and name are XML-escaped, and the public
 * access URL is built for the current site with a permanent token. GetLayers renders one MeshLayer
 * element per escaped name of each authorized mesh layer, and building that list also sets
 * AuthorizedLayers. A layer whose data fails to render is logged and left out rather than failing
 * the whole response.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using LanriDor.Settings;
using LanriDor.SFSDataAdapters;
using IxvaTo.Common;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.Mesh
{
    public class GetCapabilitiesRequestProcessor : MeshRequestProcessor
    {
        public GetCapabilitiesRequestProcessor(HttpContext context, Version version, string postBodyString) 
            : base(context, version, postBodyString) { }

        public override async System.Threading.Tasks.Task HandleRequest()
        {
            string capabilities = string.Empty;
            capabilities = Properties.Resources.meshcapabilities;
            string token = Internal.AuthProvider.ConnectSG.GetPermanentToken(Context);

            // Wrapping the value in XText and calling ToString escapes markup characters, so a
            // title of "A & B" becomes "A &amp; B". The URL and version below are inserted
            // unescaped.
            capabilities = capabilities.Replace("[ServerTitle]", new XText(SFSSettings.Instance.ServerTitle).ToString());
            capabilities = capabilities.Replace("[ServerName]", new XText(SFSSettings.Instance.ServerName).ToString());
            capabilities = capabilities.Replace("[PublicAccessUrl]", SFSSettings.Instance.GetPublicSiteAccessUrl(Context.Items["site"]?.ToString(), token));
            capabilities = capabilities.Replace("[SFSVersion]", SFSSettings.Instance.Version);

            capabilities = capabilities.Replace("[Layers]", GetLayers());

            Context.Response.ContentType = "text/xml";
            await Context.Response.WriteAsync(capabilities);
        }

        String GetLayers()
        {
            StringBuilder Tot = new StringBuilder();

            // 1. Parse context
            MeshRequestParameters requestParams = new MeshRequestParameters(Context, PostBodyString);

            // 2. Get requested layer names
            List<string> requestedLayers = requestParams.GetRequestedLayerNames();

            // 3. Validate layers
            List<Layer> layers = requestParams.Layers;
            // AuthorizedLayers keeps every validated layer, including the non-mesh ones filtered
            // out next.
            AuthorizedLayers = layers;

            // Only mesh catalog items are listed; other authorized layers
            // are dropped silently.
            layers = layers.Where(x => x.CatalogItem.IsTypeOf(Catalog.Model.SpatialItemType.Mesh)).ToList();

            var serverSite = SFSSettings.Instance.GetCurrentServerSite(Context);
            var user = SFSSettings.Instance.GetSGUser(Context);

            foreach (var lay in layers)
            {
                // Each layer renders into its own builder, which is appended to the total only
                // after every name succeeds, so an exception leaves no half-written element in the
                // output.
                StringBuilder SB = new StringBuilder();
                try
                {
                    // Every escaped name of the layer gets its own full MeshLayer element carrying
                    // the same data.
                    var namesEscaped = lay.GetXMLEscapedLayerNames(lay.Name, SFSSettings.Instance.GetCurrentServerSite(Context));
                    foreach (var name in namesEscaped)
                    {
                        SB.Append("<sfs:MeshLayer>");
                        SB.AppendFormat(CultureInfo.InvariantCulture, "<sfs:Name>{0}</sfs:Name>", name);

                        SB.AppendFormat(CultureInfo.InvariantCulture, "<sfs:Title><![CDATA[{0}]]></sfs:Title>", name);

                        var wkt = lay.ProjectionWKTSource;

                        // A WKT source takes precedence. Without one, each supported SRS becomes a
                        // separate SRS element, and an empty list yields none.
                        if (!string.IsNullOrEmpty(wkt))
                        {
                            SB.AppendFormat(CultureInfo.InvariantCulture, "<sfs:SRS><![CDATA[{0}]]></sfs:SRS>", wkt);
                        }
                        else
                        {
                            foreach (var srs in lay.SupportedSRS)
                            {
                                SB.AppendFormat(CultureInfo.InvariantCulture, "<sfs:SRS><![CDATA[{0}]]></sfs:SRS>", srs);
                            }
                        }

                        if (!String.IsNullOrEmpty(lay.ProjectionWKTFull))
                        {
                            SB.AppendFormat(CultureInfo.InvariantCulture, "<sfs:WKTFull><![CDATA[{0}]]></sfs:WKTFull>", lay.ProjectionWKTFull);
                        }

                        // The format indexes reorder the arguments: minx is x1, maxx is x2, minz
                        // is y2 and maxz is y1. miny and maxy take Mesh_MinZ and Mesh_MaxZ, each 0
                        // when the property is absent.
                        SB.AppendFormat(CultureInfo.InvariantCulture, "<sfs:BoundingBox minx='{0}' miny='{4}' maxx='{2}' maxy='{5}' minz='{1}' maxz='{3}' />",
                        lay.BoundingBox.x1, 
                        lay.BoundingBox.y2, 
                        lay.BoundingBox.x2, 
                        lay.BoundingBox.y1, 
                        (lay.Properties.ContainsKey(LayerProperties.Mesh_MinZ) ? lay.Properties[LayerProperties.Mesh_MinZ] : 0d), 
                        (lay.Properties.ContainsKey(LayerProperties.Mesh_MaxZ) ? lay.Properties[LayerProperties.Mesh_MaxZ] : 0d));

                        // These properties have no fallback; an exception while reading or
                        // formatting them is caught below and drops the whole layer.
                        SB.AppendFormat(CultureInfo.InvariantCulture, "<sfs:Resolution min='{0}' max='{1}' />",
                            lay.Properties[LayerProperties.Mesh_BestResolution],
                            lay.Properties[LayerProperties.Mesh_WorstResolution]);
                        
                        SB.AppendFormat(CultureInfo.InvariantCulture, "<sfs:MeshVersion>{0}</sfs:MeshVersion>",
                            lay.Properties[LayerProperties.Mesh_Version]);

                        SB.AppendFormat(CultureInfo.InvariantCulture, "<sfs:GUID>{0}</sfs:GUID>",
                            lay.Properties[LayerProperties.Mesh_GUID]?.ToString());

                        SB.AppendFormat(CultureInfo.InvariantCulture, "<sfs:StartMeshIndexId>{0}</sfs:StartMeshIndexId>",
                            lay.Properties[LayerProperties.Mesh_StartMeshIndexId]);

                        // Categories are written only when the option is allowed for the server
                        // site, with user == null passed as the anonymous flag. fullPath is filled
                        // only when the layer belongs to that same site and is empty otherwise.
                        if (SFSSettings.Instance.IsCategoriesOptionAllowed(serverSite.CatalogItem, user == null))
                        {
                            SB.AppendFormat(CultureInfo.InvariantCulture, "<sfs:LayerCategory id='{0}' name='{1}' orderValue='{2}' fullPath='{3}'></sfs:LayerCategory>",
                                lay.CatalogItem.CategoryItem?.Id,
                                lay.CatalogItem.CategoryItem?.NameForXmlAttribute,
                                lay.CatalogItem.CategoryItem?.OrderValue,
                                lay.CatalogItem.ItemUser.Site.Id == serverSite.CatalogItem.Id ? lay.CatalogItem.CategoryItem?.PathDecodedForXmlAttribute : "");
                        }

                        SB.Append("<sfs:FeatureLayerList>");
                        // Only selected attributes are listed, and the title falls back to Name
                        // when OrigName is empty. The name combines index and catalog id, so index
                        // 3 in catalog 42 gives meshfl_3_42.
                        foreach (var attribute in lay.Attributes.Where((a)=>a.Selected))
                        {
                            SB.AppendFormat(CultureInfo.InvariantCulture, @"<sfs:FeatureLayer>
    <sfs:Title><![CDATA[{0}]]></sfs:Title>
    <sfs:Index>{1}</sfs:Index>
    <sfs:Name>meshfl_{1}_{2}</sfs:Name>
</sfs:FeatureLayer>", 
                            !string.IsNullOrEmpty(attribute.OrigName) ? attribute.OrigName : attribute.Name,
                            attribute.Properties[LayerAttributeProperties.Mesh_FeatureLayer_Index],
                            lay.CatalogId);
                        }
                        SB.Append("</sfs:FeatureLayerList>");
                        SB.Append("</sfs:MeshLayer>");
                    }
                    Tot.Append(SB);
                }
                catch (Exception ex)
                {
                    // The error is logged with the site name and the loop moves on to the next
                    // layer.
                    Logger.Error(String.Format("GetCapabilities: Failed to load catalog item {0}", lay.CatalogIDDescription), ex, IxvaTo.Common.Methods.GetSiteName(Context));
                }
            }

            return Tot.ToString();
        }

    }
}
