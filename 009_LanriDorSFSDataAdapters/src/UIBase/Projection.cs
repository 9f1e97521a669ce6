using System;
using OSGeo.OSR;

namespace UIBase
{
    /// <summary>
    /// A coordinate system read from WKT or an EPSG code, through OSR.
    /// </summary>
    public class Projection
    {
        /// <summary>
        /// Reads WKT; throws when OSR cannot read it.
        /// </summary>
        public Projection(string wkt)
            : this(wkt, true)
        {
        }

        /// <summary>
        /// With throwOnError false, WKT that OSR cannot read gives a projection with no WKT.
        /// </summary>
        public Projection(string wkt, bool throwOnError)
        {
            try
            {
                using (SpatialReference sr = new SpatialReference(wkt ?? ""))
                {
                    Read(sr);
                }
            }
            catch (Exception)
            {
                if (throwOnError)
                    throw;
            }
        }

        public Projection(int epsg, bool throwOnError)
        {
            using (SpatialReference sr = new SpatialReference(""))
            {
                if (sr.ImportFromEPSG(epsg) != 0)
                {
                    if (throwOnError)
                        throw new ArgumentException("Unknown EPSG code " + epsg);
                    return;
                }
                Read(sr);
            }
        }

        public string WKT { get; private set; }

        /// <summary>
        /// Whether the EPSG system ("EPSG:4326", "urn:ogc:def:crs:EPSG::4326") orders its axes
        /// latitude/longitude or northing/easting, so coordinates in its own units come reversed
        /// (WMS 1.3, WMTS); CRS:84 and systems that are not EPSG codes are not.
        /// </summary>
        public static bool IsCoordinatesReversedInCrsUnits(string srs)
        {
            var match = System.Text.RegularExpressions.Regex.Match(srs ?? string.Empty, @"EPSG:(?::)?(\d+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success)
                return false;
            using (SpatialReference sr = new SpatialReference(""))
            {
                if (sr.ImportFromEPSG(int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)) != 0)
                    return false;
                return sr.EPSGTreatsAsLatLong() != 0 || sr.EPSGTreatsAsNorthingEasting() != 0;
            }
        }

        private bool _isGeographic;

        private void Read(SpatialReference sr)
        {
            string wkt;
            sr.ExportToWkt(out wkt, null);
            WKT = wkt;
            _isGeographic = sr.IsGeographic() != 0;
        }

        /// <summary>
        /// Projected and local systems are planar, geographic ones are not.
        /// </summary>
        public bool IsPlanar()
        {
            return !_isGeographic;
        }

        /// <summary>
        /// The WKT without its vertical part (a compound system gives its horizontal one).
        /// </summary>
        public string StripVertical()
        {
            using (SpatialReference sr = new SpatialReference(WKT ?? ""))
            {
                sr.StripVertical();
                string wkt;
                sr.ExportToWkt(out wkt, null);
                return wkt;
            }
        }
    }
}
