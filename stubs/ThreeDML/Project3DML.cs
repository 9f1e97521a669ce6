// Stand-in of the 3DML engine (not rebuilt here): a 3DML project and its feature layers. The
// stand-in repository never yields one, so these only carry the members the adapters read.
using System;

namespace ThreeDML.Db
{
    public enum Project3DMLState
    {
        Unknown,
        Creating,
        Ready,
        Failed,
        /// <summary>An active project (the scanner lists projects in this state, 65535).</summary>
        Live = 65535,
    }

    /// <summary>A project's coordinate system, as WKT.</summary>
    public class Project3DMLProjection
    {
        public Project3DMLProjection(string wkt)
        {
            WKT = wkt;
        }

        public string WKT { get; private set; }

        /// <summary>Geographic (GEOGCS) systems are not planar.</summary>
        public bool IsPlanar()
        {
            return WKT == null || !WKT.TrimStart().StartsWith("GEOGCS", StringComparison.OrdinalIgnoreCase);
        }
    }

    public class Project3DML
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Project3DMLState State { get; set; }
        public Guid Guid { get; set; }
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MinZ { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        public double MaxZ { get; set; }
        public Project3DMLProjection Projection { get; set; }
        public string WKTFull { get; set; }
        public double WorstResolution { get; set; }
        public double BestResolution { get; set; }
        public int Version { get; set; }
        public long StartMeshIndexId { get; set; }
    }

    public class Project3DMLFeatureLayer
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int Index { get; set; }
        public string TableName { get; set; }
    }
}
