/*
 * Parses and validates a WMTS GetTile request in its constructor, setting the layer, style, tile
 * matrix set, tile matrix, row, column and format. The checks run in a fixed order, each later one
 * relying on values set by earlier ones. The first failure throws a StreamerException that names
 * the offending parameter.
 */
using LanriDor.Settings;
using System.Globalization;
using System.Linq;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WMTS
{
    public class GetTileRequestParameters : WMTSRequestParameters
    {
        public GetTileRequestParameters(Microsoft.AspNetCore.Http.HttpContext context, string postBodyString)
            : base(context, postBodyString)
        {
            ParseContext(Context);
        }
        public Layer Layer { get; private set; }

        public string Style { get; private set; }

        public string Format { get; private set; }

        public TileMatrixSet TileMatrixSet { get; private set; }

        public TileMatrix TileMatrix { get; private set; }

        public int TileRow { get; private set; }

        public int TileCol { get; private set; }

        private void ParseContext(Microsoft.AspNetCore.Http.HttpContext Context)
        {
            // Only the first resolved layer is used.
            Layer = Layers.FirstOrDefault();

            Style = ValueOrDefaultFromQueryString("style", "default");
            // Only the "default" style is accepted, which matches the single style written into
            // the capabilities Layer elements.
            if (Style != "default")
            {
                throw new StreamerException(string.Empty, "InvalidParameterValue", "Style");
            }

            string tileMatrixSetIdentifier = ValueOrDefaultFromQueryString("tileMatrixSet", string.Empty);
            // The set is rebuilt for the layer in non-ArcGIS mode, so its identifier is
            // "TileMatrixSet:" plus the layer name and level 0 is included. The requested
            // identifier must match that exactly.
            this.TileMatrixSet = TileMatrixSetBuilder.Build(Layer, false);
            if (TileMatrixSet.Identifier != tileMatrixSetIdentifier)
            {
                throw new StreamerException(string.Empty, "InvalidParameterValue", "TileMatrixSet");
            }

            string tileMatrixId = ValueOrDefaultFromQueryString("tileMatrix", string.Empty, s => s);
            this.TileMatrix = TileMatrixSet.TileMatrixes.FirstOrDefault(tm => tm.Identifier == tileMatrixId);
            if (TileMatrix == null)
            {
                throw new StreamerException(string.Empty, "InvalidParameterValue", "TileMatrix");
            }

            // A missing TileRow defaults to -1 and so fails the range check; valid rows run from 0
            // to MatrixHeight - 1. Example: level 1 of a lat/lon set has height 1, so only row 0
            // passes.
            TileRow = ValueOrDefaultFromQueryString("TileRow", -1, s => int.Parse(s, NumberStyles.Any, CultureInfo.InvariantCulture));
            if (TileRow < 0 || TileRow >= TileMatrix.MatrixHeight)
            {
                throw new StreamerException(string.Empty, "TileOutOfRange", "TileRow");
            }

            TileCol = ValueOrDefaultFromQueryString("TileCol", -1, s => int.Parse(s, NumberStyles.Any, CultureInfo.InvariantCulture));
            if (TileCol < 0 || TileCol >= TileMatrix.MatrixWidth)
            {
                throw new StreamerException(string.Empty, "TileOutOfRange", "TileCol");
            }

            // The format is used only as the fallback response content type, and it defaults to
            // empty.
            Format = ValueOrDefaultFromQueryString("format", "");
        }
    }
}
