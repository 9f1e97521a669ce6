/*
 * Describes one zoom level of a WMTS tile matrix set: its grid size, its tile size in pixels and
 * in CRS units, and its top-left corner. GetXmlFragment renders the level for a capabilities
 * document. The indexer maps a row and column back to the block of ground that tile covers.
 */
using LanriDor.Settings;
using LanriDor.SFSDataAdapters;
using System.Globalization;
using System.Linq;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WMTS
{
    public class TileMatrix
    {
        public TileMatrix()
        {
            TileHeight = TileWidth = 256;
        }
        public string Identifier { get; set; }
        public double ScaleDenominator { get; set; }
        /// <summary>
        /// 'The top-left corner of the tile matrix. (Single string containing a CRS coordinate pair [x y] or [long lat])'
        /// </summary>
        public string TopLeftCorner
        {
            get
            {
                // Invariant culture keeps the decimal separator a dot whatever the server's
                // culture.
                return TopLeftCornerX.ToString(CultureInfo.InvariantCulture) + " " + TopLeftCornerY.ToString(CultureInfo.InvariantCulture);
            }
        }
        public double TopLeftCornerX { get; set; }
        public double TopLeftCornerY { get; set; }
        public int TileWidth { get; set; }
        public int TileHeight { get; set; }
        public int MatrixWidth { get; set; }
        public int MatrixHeight { get; set; }
        /// <summary>
        /// Tile size in CRS coordinates.
        /// </summary>
        public double TileSizeInUPP { get; set; }

        public string GetXmlFragment()
        {
            return string.Format(CultureInfo.InvariantCulture, @"
    <TileMatrix>
        <ows:Identifier>{0}</ows:Identifier>
        <ScaleDenominator>{1}</ScaleDenominator>
        <TopLeftCorner>{2}</TopLeftCorner>
        <TileWidth>{3}</TileWidth>
        <TileHeight>{4}</TileHeight>
        <MatrixWidth>{5}</MatrixWidth>
        <MatrixHeight>{6}</MatrixHeight>
    </TileMatrix>
", Identifier, ScaleDenominator, TopLeftCorner, TileWidth, TileHeight, MatrixWidth, MatrixHeight);
        }

        /// <param name="row">invariant with upp direction. always increasing from top.</param>
        /// <param name="col">column number</param>
        public LayerBlock this[int row, int col, Layer layer]
        {
            get
            {
                // Undoes the corner swap that TileMatrixSetBuilder makes for reversed-axis CRSs,
                // so startx and starty are back in x y order.
                double starty = TopLeftCornerY;
                double startx = TopLeftCornerX;
                if (UIBase.Projection.IsCoordinatesReversedInCrsUnits(layer.SupportedSRS.FirstOrDefault() ?? string.Empty))
                {
                    starty = TopLeftCornerX;
                    startx = TopLeftCornerY;
                }
                // Rows count downward from the top edge and columns rightward from the left edge.
                // Example: a lat/lon level 0 with corner (-180, 90) and tile size 360, at row 0
                // col 0, gives north 90, south -90 through the half-height rule, west -180 and
                // east 180.
                double north = starty - (row * TileSizeInUPP);
                double south = north - TileSizeInUPP;
                if (TileHeight < TileWidth)
                { // half-height tile in lat/lon
                    south = north - (TileSizeInUPP / 2);
                }
                double west = startx + (col * TileSizeInUPP);
                double east = west + TileSizeInUPP;
                return new LayerBlock(west, north, east, south, layer.BoundingBox.IsLatLon);
            }
        }
    }
}
