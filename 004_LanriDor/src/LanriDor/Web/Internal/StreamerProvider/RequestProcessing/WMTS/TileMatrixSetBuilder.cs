/*
 * Turns a layer's tile description XML into a TileMatrixSet. Build deserializes up to two MapInfo
 * documents: the catalog item's TileData and the layer's WMS_TileData property. BuildTileMatrixSet
 * then derives level 0 from the resolution and level count, and builds each further level by
 * halving the previous one. The nested classes are the XmlSerializer shapes for that XML.
 */
using LanriDor.Settings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using static IxvaTo.Common.Localization.Localization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WMTS
{
    /// <summary>
    /// Builds a TileMatrixSet, the set of TileMatrix levels of a layer,
    /// from the layer's tile data description.
    /// </summary>
    public class TileMatrixSetBuilder
    {
        /// <summary>
        /// Root of a tile description. BuildTileMatrixSet reads BestMpp, Levels and the format
        /// fields; imagery details come from Color elements and elevation details from Elevation
        /// elements.
        /// </summary>
        [Serializable]
        public class MapInfo
        {
            public double BestMpp { get; set; }
            public int Levels { get; set; }
            public string MapFormat { get; set; }
            [XmlElement("Tile")]
            public List<Tile> Tiles { get; set; }
            [XmlElement("Color")]
            public MapTypeDetails ImageryTypeDetails { get; set; }
            [XmlElement("Elevation")]
            public MapTypeDetails ElevationTypeDetails { get; set; }
        }

        [Serializable]
        public class Tile
        {
            public int Level { get; set; }
            public double Mpp { get; set; }
            public double MinX { get; set; }
            public double MinY { get; set; }
            public double MaxX { get; set; }
            public double MaxY { get; set; }
        }

        [Serializable]
        public class MapTypeDetails
        {
            public string MapFormat { get; set; }
            [XmlElement("Tile")]
            public List<Tile> Tiles { get; set; }
        }

        private Layer Layer { get; set; }
        private TileMatrixSetBuilder(Layer layer)
        {
            Layer = layer;
        }

        /// <summary>
        /// Throws unless the catalog item is RasterComplex or the layer carries a WMS_TileData
        /// property.
        /// </summary>
        public static TileMatrixSet Build(Layer layer, bool isArcgisRequest = false)
        {
            string tileData = null;
            if (!(layer.CatalogItem.Type == Catalog.Model.SpatialItemType.RasterComplex) &&
                !layer.Properties.ContainsKey(SFSDataAdapters.LayerProperties.WMS_TileData))
            {
                throw new StreamerException(string.Format(System.Globalization.CultureInfo.CurrentCulture, L._("WMTS_GetCapabilites_FailedToReadData"),
                                                          layer.Name));
            }
            MapInfo mi = null;
            try
            {
                tileData = layer.CatalogItem.TileData;
                // A null string is replaced by an empty MapInfo document. Any deserialization
                // error is swallowed, leaving mi null.
                using (StringReader reader = new StringReader(tileData ?? "<?xml version='1.0' encoding='UTF - 16'?><MapInfo></MapInfo>"))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(MapInfo));
                    mi = (MapInfo)serializer.Deserialize(reader);
                }
            }
            catch
            {
            }
            MapInfo addtional = null;
            try
            {
                // tileData is overwritten here, so the error check below examines only the
                // WMS_TileData text.
                tileData = layer.Properties.ContainsKey(SFSDataAdapters.LayerProperties.WMS_TileData) ? layer.Properties[SFSDataAdapters.LayerProperties.WMS_TileData].ToString() : null;
                using (StringReader reader = new StringReader(tileData ?? "<?xml version='1.0' encoding='UTF - 16'?><MapInfo></MapInfo>"))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(MapInfo));
                    addtional = (MapInfo)serializer.Deserialize(reader);
                }
            }
            catch
            {
            }
            // Text containing both <Error> and </Error> is treated as a failed read of the layer's
            // data.
            if (tileData != null && tileData.Contains("<Error>") && tileData.Contains("</Error>"))
            {
                throw new StreamerException(string.Format(System.Globalization.CultureInfo.CurrentCulture, L._("WMTS_GetCapabilites_FailedToReadData"),
                                                          layer.Name));
            }

            TileMatrixSetBuilder builder = new TileMatrixSetBuilder(layer);
            return builder.BuildTileMatrixSet(mi, addtional, isArcgisRequest);
        }

        public TileMatrixSet BuildTileMatrixSet(MapInfo primaryMapInfo, MapInfo secondaryMapInfo = null,
                                                bool isArcgisRequest = false)
        {
            TileMatrixSet tileMatrixSet = new TileMatrixSet();
            // The format is taken from the primary's Color or Elevation details, then from the
            // secondary's top-level MapFormat, then defaults to "jpeg". The result always gets an
            // "image/" prefix.
            string format = primaryMapInfo?.ImageryTypeDetails?.MapFormat ?? secondaryMapInfo?.MapFormat;
            tileMatrixSet.ImageryMapFormat = "image/" + (string.IsNullOrEmpty(format) ? "jpeg" : format);
            string elevationFormat = primaryMapInfo?.ElevationTypeDetails?.MapFormat ?? secondaryMapInfo?.MapFormat;
            tileMatrixSet.ElevationMapFormat = "image/" + (string.IsNullOrEmpty(elevationFormat) ? "jpeg" : elevationFormat);
            tileMatrixSet.CRS = Layer.SupportedSRS.FirstOrDefault() ?? string.Empty;

            tileMatrixSet.Identifier = "TileMatrixSet:" + Layer.Name;

            // The resolution is scaled from the finest level up to level 0 by doubling once per
            // extra level. Example: BestMpp 0.5 with 5 levels gives 0.5 × 2^4 = 8 units per pixel,
            // and tiles 2048 units wide.
            double imageResolutionInMeters = (primaryMapInfo ?? secondaryMapInfo).BestMpp * Math.Pow(2, ((primaryMapInfo ?? secondaryMapInfo).Levels - 1));

            double scaleDenominatorForLevel0 = imageResolutionInMeters;
            if (Layer.IsLatLon)
            {
                // For lat/lon the resolution is treated as degrees and converted to metres at
                // 111319.49 metres per degree, which is 2π × 6378137 / 360 (the WGS 84 equatorial
                // circumference over 360).
                scaleDenominatorForLevel0 *= 111319.49079327358;
            }
            // Continuing the projected example, 8 / 0.00028 gives a level 0 scale denominator of
            // about 28571.
            scaleDenominatorForLevel0 /= 0.00028000000000000003; // 0.28 mm standard rendering pixel size.

            double startx = -180;
            double starty = 90;
            double tileSizeInUPP = imageResolutionInMeters * 256;
            // Projected layers snap the corner outward onto the tile grid, rounding x1 down and y1
            // up. Example with 2048-unit tiles: x1 1000 gives 0, and y1 5000 gives ceil(2.44) ×
            // 2048 = 6144.
            if (!Layer.IsLatLon)
            {
                startx = Math.Floor(Layer.BoundingBox.x1 / tileSizeInUPP) * tileSizeInUPP;
                starty = Math.Ceiling(Layer.BoundingBox.y1 / tileSizeInUPP) * tileSizeInUPP;
            }

            int width0 = 1;
            int height = 1;
            // Projected grids count tiles from the snapped corner right to x2 and down to y2,
            // while lat/lon starts from a single tile. Continuing: x2 5000 gives ceil(2.44) = 3
            // columns, and y2 1000 gives ceil(2.51) = 3 rows.
            if (!Layer.IsLatLon)
            {
                width0 = (int)Math.Ceiling((Layer.BoundingBox.x2 - startx) / tileSizeInUPP);
                height = (int)Math.Ceiling((starty - Layer.BoundingBox.y2) / tileSizeInUPP);
            }

            // Lat/lon level 0 is one 256 × 128 pixel tile, and TileMatrix's indexer makes that
            // half-height tile span only half the tile size from north to south.
            TileMatrix level0 = new TileMatrix()
            {
                ScaleDenominator = scaleDenominatorForLevel0,
                MatrixWidth = width0,
                MatrixHeight = height,
                Identifier = tileMatrixSet.Identifier + ":0",
                TopLeftCornerX = startx,
                TopLeftCornerY = starty,
                TileHeight = Layer.IsLatLon ? 128 : 256,
                TileSizeInUPP = tileSizeInUPP
            };
            // For a reversed-axis CRS the corner is stored y first; the TileMatrix indexer swaps
            // it back.
            if (UIBase.Projection.IsCoordinatesReversedInCrsUnits(Layer.SupportedSRS.FirstOrDefault() ?? string.Empty))
            {
                level0.TopLeftCornerX = starty;
                level0.TopLeftCornerY = startx;
            }
            // ArcGIS requests leave level 0 out of the list, but level 1 is still derived from it
            // through the fallback below. With Levels 1, an ArcGIS set therefore has no levels at
            // all.
            if (!isArcgisRequest)
            {
                tileMatrixSet.TileMatrixes.Add(level0);
            }

            for (int i = 1; i < (primaryMapInfo ?? secondaryMapInfo).Levels; i++)
            {
                TileMatrix previousLevel = tileMatrixSet.TileMatrixes.LastOrDefault() ?? level0;
                // Each level doubles the grid and halves both the scale denominator and the tile
                // size in CRS units. It keeps the same corner and the default 256 × 256 pixel
                // tiles.
                TileMatrix tileMatrix = new TileMatrix()
                {
                    Identifier = tileMatrixSet.Identifier + ":" + i.ToString(),
                    MatrixHeight = previousLevel.MatrixHeight * 2,
                    MatrixWidth = previousLevel.MatrixWidth * 2,
                    ScaleDenominator = previousLevel.ScaleDenominator / 2.0,
                    TopLeftCornerX = previousLevel.TopLeftCornerX,
                    TopLeftCornerY = previousLevel.TopLeftCornerY,
                    TileSizeInUPP = previousLevel.TileSizeInUPP / 2.0
                };
                // For lat/lon, level 1 would otherwise be 2 × 2. It becomes 2 × 1, two square
                // tiles side by side, and later levels double from there (4 × 2, then 8 × 4).
                if (i == 1 && Layer.IsLatLon)
                { // first row in 4326 only a half tile.
                    tileMatrix.MatrixHeight = 1;
                }
                tileMatrixSet.TileMatrixes.Add(tileMatrix);
            }

            return tileMatrixSet;
        }
    }
}
