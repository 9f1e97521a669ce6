/*
 * Turns WFS GetFeature requests into per-layer queries and works out which cache blocks each query
 * needs. GetFeatureRequestParameters reads maxFeatures, outputFormat and per-layer filters from
 * either the query string (GET) or the posted XML, and it rejects any output format other than
 * GML2. Each GetFeatureQuery clips its filter box to the layer's box. If the box lines up with the
 * layer's tile level, it snaps the box to a single grid block; otherwise it collects every cache
 * block at a chosen level that overlaps the box. Both parsers are iterators, but AddRange consumes
 * them at once, so all queries are built during construction.
 */
namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS
{
    using IxvaTo.Common;
    using IxvaTo.Common.Localization;
    using Microsoft.AspNetCore.Http;
    using SFSDataAdapters;
    using SFSDataAdapters.Filter;
    using LanriDor.Settings;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Xml;

    public class GetFeatureQuery
    {
        /// <summary>
        /// Half-width used to widen a box that has collapsed to zero width or height.
        /// </summary>
        private const double EPSILON = 1e-09;
        /// <summary>
        /// Earth's circumference in metres; block widths and request sizes are measured against it.
        /// </summary>
        private const double EARTH_CIRCUMFERENCE = 4.0075e+07;

        private LayerBlock _boundingBox;
        /// <summary>
        /// When no filter box was set, the getter returns the layer's whole box.
        /// </summary>
        public LayerBlock BoundingBox
        {
            get
            {
                if (_boundingBox == null)
                {
                    return Layer.BoundingBox;
                }
                return _boundingBox;
            }
            
            // A null value is ignored. A zero-width or zero-height intersection is padded by
            // EPSILON on each side so it keeps some area, then clipped to the layer again. The
            // padding raises y1 and lowers y2, so y1 is treated as the upper edge. Example: a
            // vertical line at x=10 becomes x1=10-1e-9, x2=10+1e-9.
            private set
            {
                if (value != null)
                {
                    _boundingBox = Layer.BoundingBox.Intersect(value);
                    if (_boundingBox.x1 == _boundingBox.x2)
                    {
                        _boundingBox.x1 -= EPSILON;
                        _boundingBox.x2 += EPSILON;
                    }
                    if (_boundingBox.y1 == _boundingBox.y2)
                    {
                        _boundingBox.y1 += EPSILON;
                        _boundingBox.y2 -= EPSILON;
                    }

                    _boundingBox = Layer.BoundingBox.Intersect(_boundingBox);
                }
            }
        }
        public FilterFactory Filter { get; private set; }

        public bool IsOnGrid { get; private set; }
        public List<LayerBlock> RequiredBlocks { get; private set; }
        public LanriDor.Settings.Layer Layer { get; set; }
        public int MaxFeatures { get; set; }

        private GetFeatureQuery()
        {
            RequiredBlocks = new List<LayerBlock>();            
        }
        /// <summary>
        /// Layer must be assigned before BoundingBox because the setter reads Layer.BoundingBox;
        /// CalculateResponseParameters runs last, once both are set.
        /// </summary>
        public GetFeatureQuery(LanriDor.Settings.Layer layer, FilterFactory filter, int maxFeatures)
            : this()
        {
            Layer = layer;
            Filter = filter;
            MaxFeatures = maxFeatures;
            if (Filter != null)
            {
                BoundingBox = Filter.GetBoundingBox();
            }
            CalculateResponseParameters();
        }

        /// <summary>
        /// True only when the filter has no complex parts, maxFeatures was left unlimited, and at
        /// least one block was chosen.
        /// </summary>
        public bool IsBBoxOnly
        {
            get
            {
                return !Filter.IsComplex && MaxFeatures == int.MaxValue && RequiredBlocks.Count > 0;
            }
        }

        /// <summary>
        /// Does nothing when no filter box was set, so RequiredBlocks stays empty and IsOnGrid
        /// stays false.
        /// </summary>
        private void CalculateResponseParameters()
        {
            if (_boundingBox != null)
            {                
                var blockWidth = Layer.SuggestedBlockSize;
                if (blockWidth == 0)
                {
                    // Example: with box level 10, 4.0075e7 / 1024 = 39135.74, which is truncated
                    // to 39135 metres.
                    blockWidth = (long)(EARTH_CIRCUMFERENCE / Math.Pow(2, BoundingBox.Level));
                }
                // Continuing the example: 4.0075e7 / 39135 ≈ 1024.02, log2 is about 10.00003,
                // which truncates to 10, minus 1 gives tileLevel 9.
                var tileLevel = (int) Math.Log(EARTH_CIRCUMFERENCE/blockWidth, 2) - 1;
                // The on-grid path is taken when the box is grid-aligned and its level is between
                // tileLevel and tileLevel + 2, or whenever the cache is encrypted.
                if ((WorldGeometry.IsOnGrid(BoundingBox)
                     && tileLevel - BoundingBox.Level >= -2 && tileLevel - BoundingBox.Level <= 0) || Layer.CacheIsEncrypted)
                {
                    IsOnGrid = true;
                    // The level is clamped to [tileLevel, tileLevel + 2]. Example: tileLevel 9
                    // with an encrypted cache and box level 13 gives min(11, 13) = 11.
                    var level = Math.Max(tileLevel, BoundingBox.Level);
                    level = Math.Min(tileLevel + 2, level);
                    RequiredBlocks.Add(WorldGeometry.SnapToGridOnLevel(BoundingBox, level));
                    // The snapped block replaces the query box, and the setter clips it to the
                    // layer once more.
                    BoundingBox = RequiredBlocks[0];
                }
                else
                {
                    IsOnGrid = false;
                    // Off the grid, the box level minus one is clamped to [tileLevel, tileLevel +
                    // 2] and to at least 0. Example: tileLevel 9 and box level 15 give min(11, 14)
                    // = 11.
                    var optimalCacheLevel = Math.Max(tileLevel, BoundingBox.Level - 1);
                    optimalCacheLevel = Math.Min(tileLevel + 2, optimalCacheLevel);
                    if (optimalCacheLevel < 0)
                    {
                        optimalCacheLevel = 0;
                    }
                    double requestSize = Math.Max(BoundingBox.Width, BoundingBox.Height);
                    if (Layer.IsLatLon)
                    {
                        // For lat/lon layers the size in degrees is converted to metres; one
                        // degree is about 111,319 m.
                        requestSize = requestSize*EARTH_CIRCUMFERENCE/360;
                    }
                    // The size limit applies only with a positive MaximumRequestSize, a fixed
                    // block width, and no maxFeatures limit.
                    if (!Layer.CatalogItem.IsAutoBlockWidth && Layer.MaximumRequestSize > 0 && requestSize > Layer.MaximumRequestSize && MaxFeatures == int.MaxValue)
                    {
                        throw new Exception(string.Format(CultureInfo.InvariantCulture, Localization.L._("StreamingWFS_ResponseSizeLimited"), Layer.Name, Layer.MaximumRequestSize));
                    }
                    CalculatedListOfNeededCacheBlocks(optimalCacheLevel);
                }
            }
        }

        /// <summary>
        /// Walks the grid from the level-0 box covering the query downward. A block that only
        /// touches the query with zero area is skipped along with its children. An overlapping
        /// block at the target level is recorded and its children are skipped. An overlapping block
        /// at a higher level is descended into.
        /// </summary>
        private void CalculatedListOfNeededCacheBlocks(int optimalCacheLevel)
        {
            var queryLayerInfo = new LayerInfo(Layer.ID, Layer.Name, Layer.FullPath);
            var gridEnumerator = new CacheCreation.GridEnumerator(WorldGeometry.GetBoundingBoxForLevel(BoundingBox, 0)
                                                    , optimalCacheLevel, queryLayerInfo);
            while (!gridEnumerator.Finished())
            {
                var blockBBox = gridEnumerator.GetCurrentBlock();
                if (blockBBox.Intersect(BoundingBox).Square != 0)
                {
                    if (blockBBox.Level == optimalCacheLevel)
                    {
                        RequiredBlocks.Add(blockBBox);
                        gridEnumerator.MoveNextBlockPruningChildren();
                    }
                    else
                    {
                        gridEnumerator.MoveNextBlock();
                    }
                }
                else
                {
                    gridEnumerator.MoveNextBlockPruningChildren();
                }
            }
        }
    }

    public class GetFeatureRequestParameters : WFSRequestParameters
    {
        private const string TYPE_NAME = "typeName";
        private const string FILTER = "filter";
        private const string BBOX = "bbox";
        private const string MAX_FEATURE_COUNT = "maxFeatures";
        private const string OUTPUT_FORMAT = "outputFormat";

        public List<GetFeatureQuery> Queries { get; set; }
        public int MaxFeatureCount { get; set; }
        public string OutputFormat { get; set; }

        public GetFeatureRequestParameters(HttpContext context, string postBodyString)
            : base(context, postBodyString)
        {
            // Parsing happens in the constructor, so an unsupported format or a malformed
            // parameter throws from here.
            ParseContext();
        }

        protected override string XPathQuery
        {
            get { return "//wfs:Query"; }
        }

        /// <summary>
        /// MaxFeatureCount is read before the queries are built because every GetFeatureQuery
        /// captures it. Int32.MaxValue means no limit. The GML2 check is case-sensitive and runs
        /// only after all queries have been built.
        /// </summary>
        public void ParseContext()
        {
            Queries = new List<GetFeatureQuery>();
            if (IsGetRequest)
            {
                MaxFeatureCount = this.ValueOrDefaultFromQueryString(MAX_FEATURE_COUNT, Int32.MaxValue, (s) => Int32.Parse(s));
                Queries.AddRange(ParseGetRequest(Context));
                OutputFormat = ValueOrDefaultFromQueryString(OUTPUT_FORMAT, "GML2");
            }
            else
            {
                MaxFeatureCount = this.ValueOrDefaultFromPostBody(null, MAX_FEATURE_COUNT, Int32.MaxValue, (s) => Int32.Parse(s));
                Queries.AddRange(ParsePostRequest(Context));
                OutputFormat = this.ValueOrDefaultFromPostBody<string>(null, OUTPUT_FORMAT, "GML2", (s) => s);
            }

            if (OutputFormat != "GML2")
            {
                throw new StreamerException(string.Format(CultureInfo.CurrentCulture, Localization.L._("Streaming_SpecifiedFormatNotSupported"), OutputFormat), "InvalidFormat");
            }
        }

        /// <summary>
        /// For each layer, each escaped name is tried, first bare and then namespace-prefixed, and
        /// each matching ogc:Filter yields a query. If no name matched, one query with an empty box
        /// filter is yielded. filter is reset so the next layer starts fresh.
        /// </summary>
        private IEnumerable<GetFeatureQuery> ParsePostRequest(HttpContext context)
        {
            foreach (LanriDor.Settings.Layer layer in Layers)
            {
                var layerNames = layer.GetXMLEscapedLayerNames(null, SFSSettings.Instance.GetCurrentServerSite(Context));
                FilterFactory filter = null;

                foreach (string layerName in layerNames)
                {
                    XmlNode filterNode = PostDocument.SelectSingleNode("wfs:GetFeature/wfs:Query[@typeName='" + layerName + "']/ogc:Filter",
                                                                        NSManager);
                    if (filterNode == null)
                    {
                        filterNode = PostDocument.SelectSingleNode("wfs:GetFeature/wfs:Query[@typeName='" + layer.Namespace + ":" + layerName + "']/ogc:Filter",
                                                                        NSManager);
                    }

                    if (filterNode != null)
                    {
                        filter = new FilterFactory(filterNode);
                        yield return new GetFeatureQuery(layer, filter, MaxFeatureCount);
                    }
                }
                if (filter == null)
                {
                    filter = new FilterFactory((LayerBlock) null);
                    yield return new GetFeatureQuery(layer, filter, MaxFeatureCount);
                }
                filter = null;
            }
        }

        /// <summary>
        /// bbox takes priority over filter. The factory variable carries over between layers, and
        /// the box is rebuilt per layer because its parsing depends on IsLatLon. With neither
        /// parameter, every layer shares one empty-box factory.
        /// </summary>
        private IEnumerable<GetFeatureQuery> ParseGetRequest(HttpContext context)
        {
            FilterFactory filterFactory = new FilterFactory((LayerBlock)null);
            foreach (LanriDor.Settings.Layer layer in Layers)
            {
                if(!string.IsNullOrEmpty(context.Request.Query[BBOX]))
                {
                    LayerBlock boundingBox = CreateBBoxFromCoordinatesList(context.Request.Query[BBOX].ToString(), layer.IsLatLon);
                    if(boundingBox != null)
                    {
                        filterFactory = new FilterFactory((LayerBlock)boundingBox);
                    }                     
                }
                else if(!string.IsNullOrEmpty(context.Request.Query[FILTER]))
                {
                    var filter = context.Request.Query[FILTER].ToString();
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(filter);
                    XmlElement root = xmlDoc.DocumentElement;

                    // A filter whose only child is BBOX is reduced to a box by parsing its
                    // lowercased XML; any other filter is passed on as an XML node.
                    if (root.ChildNodes.Count == 1 && root.ChildNodes[0].LocalName == "BBOX")
                    {
                        filterFactory = new FilterFactory(GetBoundingBoxFromFilter(root.OuterXml.ToLower(), layer.IsLatLon));
                    }
                    else
                    {
                        filterFactory = new FilterFactory((XmlNode)root);
                    }
                }
                yield return new GetFeatureQuery(layer, filterFactory, MaxFeatureCount);
            }
        }

        /// <summary>
        /// First scans the text between the first "coordinates&gt;" and the next "&lt;/". If
        /// anything in the scan throws, it falls back to XPath over the lowercased filter. That
        /// fallback returns null when there is no ogc:bbox and otherwise reads
        /// gml:box/gml:coordinates, or the envelope's lower and upper corners joined by a space.
        /// </summary>
        private static LayerBlock GetBoundingBoxFromFilter( string filter, bool isLatLon)
        {
            try
            {
                int startCoordinatesIndex = filter.IndexOf("coordinates>", StringComparison.Ordinal) + "coordinates>".Length;
                int endCoordinatesIndex = filter.IndexOf("</", startCoordinatesIndex, StringComparison.Ordinal);
                return CreateBBoxFromCoordinatesList(filter.Substring(startCoordinatesIndex, endCoordinatesIndex - startCoordinatesIndex),
                                                     isLatLon);
            }
            catch 
            {
            }
            XmlDocument xmlDoc = new XmlDocument();
            XmlNamespaceManager NSMgr = XmlHelper.GetWFSNamespaceManager(xmlDoc.NameTable);
            xmlDoc.LoadXml(filter);
            XmlNode xmlNode = xmlDoc.SelectSingleNode("ogc:filter/ogc:bbox", NSMgr);
            if (xmlNode == null)
                return null;
            XmlNode coordinatesNode = xmlDoc.SelectSingleNode("ogc:filter/ogc:bbox/gml:box/gml:coordinates", NSMgr);
            string coordinatesList = string.Empty;
            if (coordinatesNode == null)
            {
                coordinatesList = xmlDoc.SelectSingleNode("ogc:filter/ogc:bbox/gml:envelope/gml:lowercorner", NSMgr).InnerText + " " +
                                  xmlDoc.SelectSingleNode("ogc:filter/ogc:bbox/gml:envelope/gml:uppercorner", NSMgr).InnerText;
            }
            else
            {
                coordinatesList = coordinatesNode.InnerText;
            }
            return CreateBBoxFromCoordinatesList(coordinatesList, isLatLon);
        }

        /// <summary>
        /// Splits on spaces and commas and drops empty entries. The first four numbers are parsed
        /// with the invariant culture; extra values are ignored, and fewer than four throw.
        /// Example: "0,10 20,30" gives minX 0, minY 10, maxX 20, maxY 30, passed as (0, 30, 20, 10,
        /// isLatLon).
        /// </summary>
        private static LayerBlock CreateBBoxFromCoordinatesList( string coordinatesList ,bool isLatLon)
        {
            char[] delimiterChars = { ' ', ','};
            string[] words = coordinatesList.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);

            double minX = Double.Parse(words[0], CultureInfo.InvariantCulture), 
                   minY = Double.Parse(words[1], CultureInfo.InvariantCulture),
                   maxX = Double.Parse(words[2], CultureInfo.InvariantCulture),
                   maxY = Double.Parse(words[3], CultureInfo.InvariantCulture);

            LayerBlock boundingBox = new LayerBlock(minX, maxY, maxX, minY, isLatLon);
            return boundingBox;
        } 
    }
}
