/*
 * Answers a WMTS GetCapabilities request by filling placeholders in a capabilities XML template
 * and writing the result as application/xml. HandleRequest resolves the requested layers and fills
 * the title, name, token and URL placeholders. It then calls BuildContents for the Contents
 * section. BuildContents builds one TileMatrixSet per usable layer through TileMatrixSetBuilder
 * and one or more Layer elements per layer through BuildLayerElement. Requests with query arcgis=1
 * take a narrower path: only lat/lon layers, no Elevation entries, unexpanded names, and a cookie
 * token in place of the token placeholder.
 */
using Microsoft.AspNetCore.Http;
using LanriDor.Settings;
using LanriDor.Web.Internal.AuthProvider;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using static IxvaTo.Common.Localization.Localization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WMTS
{
    /// <summary>
    /// See http://portal.opengeospatial.org/files/?artifact_id=35326
    /// </summary>
    public class GetCapabilitiesRequestProcessor : WMTSRequestProcessor
    {
        public GetCapabilitiesRequestProcessor(Microsoft.AspNetCore.Http.HttpContext context, Version version, string postBodyString)
            : base(context, version, postBodyString)
        {
        }
        public async override Task HandleRequest()
        {
            List<Layer> layers = new WMTSRequestParameters(Context, PostBodyString).Layers;
            // These are the layers that passed the IsLayerValid filter of WMTSRequestParameters,
            // and they are recorded on the base as the authorized set.
            AuthorizedLayers = layers;

            // Build response text from template
            string responseText = string.Empty;
            responseText = Properties.Resources.wmtscapabilities100;

            bool isArcgis = Context.Request.Query["arcgis"] == "1";
            // With arcgis=1 and exactly one layer, the title and name come from the raw "layer"
            // query value. XText.ToString escapes characters such as & and < so the value can sit
            // inside XML text.
            if (isArcgis && layers.Count == 1)
            {
                string requestedLayerName = new XText((string)Context.Request.Query["layer"] ?? string.Empty).ToString();
                responseText = responseText.Replace("[ServerTitle]", requestedLayerName);
                responseText = responseText.Replace("[ServerName]", requestedLayerName);
            }
            else
            {
                // An empty layer list leaves the title blank, while the name is still filled.
                responseText = responseText.Replace("[ServerTitle]", layers.Count > 0 ? new XText(SFSSettings.Instance.ServerTitle).ToString() : "");
                responseText = responseText.Replace("[ServerName]", new XText(SFSSettings.Instance.ServerName).ToString());
            }

            // Read Permanent token from cookie
            string permanentTokenFromCookie = ConnectSG.GetPermanentToken(Context);
            if (isArcgis)
            {
                // Remove unauthorized streams
                if (layers.Count == 0)
                {
                    // The match is greedy, so everything from the first <layer> tag to the last
                    // </layer> tag, in any letter case, is removed in one piece. A template
                    // without those tags is left unchanged.
                    responseText = Regex.Replace(responseText, @"<layer>[\s\S]+(?=<\/layer>)<\/layer>", "", RegexOptions.IgnoreCase);
                }

                string tokenToUse = null;
                // The SGAuth cookie is read only when there is no permanent token. A permanent
                // token is instead passed to GetPublicSiteAccessUrl below, so at most one of the
                // two reaches the output.
                if (string.IsNullOrEmpty(permanentTokenFromCookie))
                {
                    tokenToUse = Context.Request.Cookies["SGAuth"]?.ToString();
                }
                responseText = responseText.Replace("[SGToken]", string.IsNullOrEmpty(tokenToUse) ? "" : "token=" + tokenToUse);
            }
            else
            {
                // Outside ArcGIS mode the token placeholder is always emptied.
                responseText = responseText.Replace("[SGToken]", "");
            }
            responseText = responseText.Replace("[SFSVersion]", SFSSettings.Instance.Version);
            // When the Items "site" entry is absent, null is passed. The URL ends in
            // "/streamer.ashx?" so the template can append query parameters after it.
            responseText = responseText.Replace("[PublicAccessUrl]", SFSSettings.Instance.GetPublicSiteAccessUrl(Context.Items["site"]?.ToString(), permanentTokenFromCookie) + "/streamer.ashx?");
            // Contents is substituted last, so placeholder text that happens to appear in layer
            // names or titles is not replaced by the earlier Replace calls.
            responseText = responseText.Replace("[Contents]", BuildContents());

            Context.Response.ContentType = "application/xml";
            await Context.Response.WriteAsync(responseText);
        }

        /// <summary>
        /// Builds the Contents section: for each requested layer, one TileMatrixSet element and
        /// Layer elements that link to it by identifier. A layer whose tile matrix set cannot be
        /// built is logged and left out entirely, so no Layer element points at a missing set.
        /// </summary>
        private string BuildContents()
        {
            StringBuilder layers = new StringBuilder();
            StringBuilder tileMatrixSets = new StringBuilder();

            List<Layer> layersFromRequest = new WMTSRequestParameters(Context, PostBodyString).Layers;
            AuthorizedLayers = layersFromRequest;

            bool isArcgis = Context.Request.Query["arcgis"] == "1";
            User user = SFSSettings.Instance.GetSGUser(Context);

            foreach (var layer in layersFromRequest)
            {
                // ArcGIS mode lists only lat/lon layers.
                if (isArcgis && !layer.IsLatLon)
                {
                    continue;
                }

                TileMatrixSet tileMatrixSet = new TileMatrixSet();
                try
                {
                    tileMatrixSet = TileMatrixSetBuilder.Build(layer, isArcgis);
                    // In ArcGIS mode a builder CRS of "EPSG:1" is reported as "EPSG:4326".
                    if (isArcgis && tileMatrixSet.CRS == "EPSG:1")
                    {
                        tileMatrixSet.CRS = "EPSG:4326";
                    }
                }
                catch (Exception exc)
                {
                    // The failure is logged with the layer name and site name, and the loop moves
                    // on to the next layer.
                    Logger.Error(string.Format(CultureInfo.CurrentCulture,
                                    L._("WMTS_GetCapabilites_FailedToReadData"),
                                    layer.Name),
                                exc, IxvaTo.Common.Methods.GetSiteName(Context));
                    continue;
                }

                tileMatrixSets.Append(tileMatrixSet.ToXmlFragment());

                string wsg84BoundingBox = string.Empty;
                if (layer.IsLatLon)
                {
                    // Lat/lon layers get a WGS84BoundingBox clamped to ±180 and ±90, with y2 as
                    // the lower corner and y1 as the upper. Example: x1 -200, y2 -95, x2 10, y1 50
                    // gives "-180 -90" and "10 50".
                    wsg84BoundingBox += string.Format(CultureInfo.InvariantCulture, @"
    <ows:WGS84BoundingBox>
        <ows:LowerCorner>{0} {1}</ows:LowerCorner>
        <ows:UpperCorner>{2} {3}</ows:UpperCorner>
      </ows:WGS84BoundingBox>",
                        Math.Max(layer.BoundingBox.x1, -180), Math.Max(layer.BoundingBox.y2, -90), Math.Min(layer.BoundingBox.x2, 180), Math.Min(layer.BoundingBox.y1, 90));
                }
                else
                {
                    // Projected layers get a BoundingBox in their first supported SRS, falling
                    // back to CRS:84.
                    string layerCrs = layer.SupportedSRS.FirstOrDefault() ?? "CRS:84";
                    string boundingBoxTemplate = @"      <ows:BoundingBox crs='{4}'>
        <ows:LowerCorner>{0} {1}</ows:LowerCorner>
        <ows:UpperCorner>{2} {3}</ows:UpperCorner>
      </ows:BoundingBox>";
                    // For a CRS whose axis order is reversed, the corners are written y before x,
                    // except in ArcGIS mode, which keeps x y order.
                    if (UIBase.Projection.IsCoordinatesReversedInCrsUnits(layerCrs) && !isArcgis)
                    {
                        wsg84BoundingBox += string.Format(CultureInfo.InvariantCulture, boundingBoxTemplate,
                            layer.BoundingBox.y2, layer.BoundingBox.x1, layer.BoundingBox.y1, layer.BoundingBox.x2,
                            layerCrs);
                    }
                    else
                    {
                        wsg84BoundingBox += string.Format(CultureInfo.InvariantCulture, boundingBoxTemplate,
                            layer.BoundingBox.x1, layer.BoundingBox.y2, layer.BoundingBox.x2, layer.BoundingBox.y1,
                            layerCrs);
                    }
                }

                List<string> layerNames = new List<string>() { layer.Name };
                // Outside ArcGIS mode one layer can yield several names. Each name produces its
                // own Layer elements, sharing the same tile matrix set and bounding box.
                if (!isArcgis)
                {
                    layerNames = layer.GetXMLEscapedLayerNames(layer.Name, SFSSettings.Instance.GetCurrentServerSite(Context));
                }
                foreach (var layerName in layerNames)
                { // Use the escaped name for virtual layers
                    // Non-WMS sources are published under derived identifiers, "{parent}.I{child}"
                    // for imagery and "{parent}.E{child}" for elevation. The WMS processor's
                    // SetNameParts splits the name into parent, child and tail.
                    if (layer.CatalogItem.dataSource.DataSourceType != Catalog.CatalogDataSourceType.WMS)
                    {
                        string parent = "";
                        string child = "";
                        string tail = "";
                        WMS.GetCapabilitiesRequestProcessor.SetNameParts(layerName, layer.ID,
                                out parent, out child, out tail);
                        // The display title turns ".{CatalogId}" into " {CatalogId}", appends tail
                        // when it is non-empty, and replaces underscores with spaces. Example:
                        // "my_map.12" with CatalogId 12 and an empty tail becomes "my map 12".
                        string shortName = layerName.Replace("." + layer.CatalogId.ToString(), (" " + layer.CatalogId.ToString()));
                        shortName += tail == "" ? "" : " " + tail;
                        shortName = shortName.Replace("_", " ");

                        string nameFormat = "{0}.{1}{2}";

                        BuildLayerElement(layers, layer, user, tileMatrixSet, wsg84BoundingBox, string.Format(nameFormat, parent, "I", child), SFSDataAdapters.LayerType.Imagery, shortName + " (Imagery)");
                        // ArcGIS mode omits the elevation entry.
                        if (!isArcgis)
                        {
                            BuildLayerElement(layers, layer, user, tileMatrixSet, wsg84BoundingBox, string.Format(nameFormat, parent, "E", child), SFSDataAdapters.LayerType.Elevation, shortName + " (Elevation)");
                        }
                    }
                    else
                    {
                        // WMS sources keep their own name and are published once, as the layer's
                        // own type. Any type other than Imagery gets the " (Elevation)" suffix.
                        BuildLayerElement(layers, layer, user, tileMatrixSet, wsg84BoundingBox, layerName, layer.Type, layer.Title + (layer.Type == SFSDataAdapters.LayerType.Imagery ? " (Imagery)" : " (Elevation)"));
                    }
                }
            }

            // All Layer elements come before all TileMatrixSet elements, separated by one newline.
            return layers.ToString() + Environment.NewLine + tileMatrixSets.ToString();
        }

        /// <summary>
        /// Appends one Layer element to layers and returns that same builder. The title goes
        /// unescaped inside CDATA, the identifier goes through SafeForXml, and Format is the set's
        /// imagery or elevation MIME type depending on layerType.
        /// </summary>
        private StringBuilder BuildLayerElement(StringBuilder layers, Layer layer, User user, TileMatrixSet tileMatrixSet, string bbox, string name, SFSDataAdapters.LayerType layerType, string title)
        {
            var serverSite = SFSSettings.Instance.GetCurrentServerSite(Context);
            // A LayerCategory element is added only when the server site's settings allow
            // categories, with user == null passed to that check. Its fullPath is filled only when
            // the layer's item belongs to the current server site; otherwise it is empty.
            var categoriesElement =
                SFSSettings.Instance.IsCategoriesOptionAllowed(serverSite.CatalogItem, user == null)
                    ? $"<LayerCategory id='{layer.CatalogItem.CategoryItem?.Id}' name='{layer.CatalogItem.CategoryItem?.NameForXmlAttribute}' orderValue='{layer.CatalogItem.CategoryItem?.OrderValue}' fullPath='{(layer.CatalogItem.ItemUser.Site.Id == serverSite.CatalogItem.Id ? layer.CatalogItem.CategoryItem?.PathDecodedForXmlAttribute : "")}'></LayerCategory>"
                    : "";
            return layers.AppendFormat(CultureInfo.InvariantCulture, @"    <Layer>
      <ows:Title><![CDATA[{1}]]></ows:Title>
      <ows:Abstract>
        <![CDATA[{1}]]>
      </ows:Abstract>
      <ows:Identifier>{0}</ows:Identifier>" + bbox + @"    <Style isDefault='true'>
        <ows:Title>default</ows:Title>
        <ows:Identifier>default</ows:Identifier>
      </Style>
      <Format>{3}</Format>
      <TileMatrixSetLink>
        <TileMatrixSet>{2}</TileMatrixSet>
      </TileMatrixSetLink>
      {4}
    </Layer>",
                SafeForXml(name), title, tileMatrixSet.Identifier,
                layerType == SFSDataAdapters.LayerType.Imagery ? tileMatrixSet.ImageryMapFormat : tileMatrixSet.ElevationMapFormat,
                categoriesElement);
        }
    }
}
