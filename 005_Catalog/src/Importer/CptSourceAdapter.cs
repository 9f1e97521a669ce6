/*
 * Reads a point-cloud file's header through ProjectionWrapper.CptGetInfo when the file is opened.
 * The extent, size and projection then come from the three-element startPosition, min and max
 * arrays that call fills. Each geometry property adds the start offset to min or max, using index
 * 0 for X and index 2 for Y; index 1 takes no part in them.
 */
using System;
using Catalog.Model;
using System.IO;
using Catalog.Adapter;
using Catalog.TBImports;
using System.Globalization;

namespace Catalog.Importer
{
    public class CptSourceAdapter : SourceAdapter
    {
        private bool bColor = false;
        double[] startPosition = new double[3];
        double[] min = new double[3];
        double[] max = new double[3];
        string pWkt = "";

        public CptSourceAdapter() : base(SpatialItemType.PointCloud)
        {
        }

        /// <summary>
        /// Throws if the path is missing. Otherwise it records the path and fills the arrays, the
        /// WKT and the colour flag, which the properties read afterwards.
        /// </summary>
        protected override void OpenCore(string path)
        {
            if (!File.Exists(path))
                throw new Exception(string.Format(CultureInfo.InvariantCulture, "Error when try to open file {0} ({1})", path, Type));

            OpenedFilePath = path;
            ProjectionWrapper m_pwProj = new ProjectionWrapper();
            m_pwProj.CptGetInfo(OpenedFilePath, startPosition, min, max, out pWkt, out bColor);
        }

        /// <summary>
        /// Region takes its arguments as left, top, right, bottom. Example: start X 100 with min X
        /// -5 and max X 5 gives 95 and 105.
        /// </summary>
        public override Region BoundingBox
        {
            get
            {
                var minX = startPosition[0] + min[0];
                var maxY = startPosition[2] + max[2];

                var maxX = startPosition[0] + max[0];
                var minY = startPosition[2] + min[2];
                return new Region(minX, maxY, maxX, minY);
            }
        }

        public override String Description
        {
            get
            {
                return "Type";
            }
        }

        /// <summary>
        /// pWkt starts empty, so WGS84 is reported until OpenCore supplies a non-empty WKT.
        /// </summary>
        public override string ProjectionWellKnownText
        {
            get
            {
                if (!string.IsNullOrEmpty(pWkt))
                {
                    return pWkt;
                }
                return SpatialReference.WGS84.WellKnownText;
            }
        }

        public override double UppX
        {
            get
            {
                return 0;
            }
        }

        public override double UppY
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Drops the directory part, so OpenCore must have set OpenedFilePath first.
        /// </summary>
        public override string CacheFileName
        {
            get
            {
                return new FileInfo(OpenedFilePath).Name;
            }
        }

        public override bool IsMonochrome
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the absolute Y span and truncates it through the long cast, so a span of 10.9
        /// becomes 10.
        /// </summary>
        public override long Height
        {
            get
            {
                var maxY = startPosition[2] + max[2];
                var minY = startPosition[2] + min[2];
                return (long)Math.Abs(maxY - minY);
            }
        }

        public override long Width
        {
            get
            {
                var minX = startPosition[0] + min[0];
                var maxX = startPosition[0] + max[0];
                return (long)Math.Abs(maxX - minX);
            }
        }

        protected override void Dispose(bool disposing)
        {
        }
    }
}
