/*
 * Holds one WMTS tile matrix set: its identifier, CRS, imagery and elevation MIME types, and zoom
 * levels in order. It renders as a TileMatrixSet XML element with each level's fragment joined by
 * newlines.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WMTS
{
    public class TileMatrixSet
    {
        public string ImageryMapFormat { get; set; }
        public string ElevationMapFormat { get; set; }
        public string Identifier { get; set; }
        public string CRS { get; set; }
        public List<TileMatrix> TileMatrixes { get; private set; }

        public TileMatrixSet()
        {
            // The list is created here and has no public setter, so it is never null; an empty
            // list renders no TileMatrix elements.
            TileMatrixes = new List<TileMatrix>();
        }

        public string ToXmlFragment()
        {
            return string.Format(CultureInfo.InvariantCulture, @"<TileMatrixSet>
     <ows:Identifier>{0}</ows:Identifier>
     <ows:SupportedCRS>{1}</ows:SupportedCRS>
     {2}
</TileMatrixSet>", Identifier, CRS, string.Join(System.Environment.NewLine, TileMatrixes.Select(tm => tm.GetXmlFragment())));
        }
    }
}
