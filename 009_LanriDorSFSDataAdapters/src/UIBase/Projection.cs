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
