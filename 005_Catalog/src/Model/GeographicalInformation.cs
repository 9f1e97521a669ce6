using System;

namespace Catalog.Model
{
    /// <summary>
    /// The geographic part of a layer: bounding box, raster size, top-left corner and projection.
    /// </summary>
    [Serializable]
    public class GeographicalInformation
    {
        public GeographicalInformation()
        {
        }

        public GeographicalInformation(long width, long height, double uppX, double uppY, Region boundingBox,
            SpatialReference projectionSource, SpatialReference projectionWKTFull)
        {
            Width = width;
            Height = height;
            UppX = uppX;
            UppY = uppY;
            BoundingBox = boundingBox;
            ProjectionSource = projectionSource;
            ProjectionWKTFull = projectionWKTFull;
        }

        /// <summary>
        /// Raster width in pixels.
        /// </summary>
        public virtual long Width { get; set; }

        /// <summary>
        /// Raster height in pixels.
        /// </summary>
        public virtual long Height { get; set; }

        /// <summary>
        /// X of the top-left corner.
        /// </summary>
        public virtual double UppX { get; set; }

        /// <summary>
        /// Y of the top-left corner.
        /// </summary>
        public virtual double UppY { get; set; }

        public virtual Region BoundingBox { get; set; }

        /// <summary>
        /// The projection the source is in.
        /// </summary>
        public virtual SpatialReference ProjectionSource { get; set; }

        /// <summary>
        /// The source projection as full WKT.
        /// </summary>
        public virtual SpatialReference ProjectionWKTFull { get; set; }

        /// <summary>
        /// The projection: the same as ProjectionSource.
        /// </summary>
        public virtual SpatialReference Projection => ProjectionSource;

        /// <summary>
        /// The projection's full WKT, or the source's WKT when no full one is held.
        /// </summary>
        public virtual string GetWKTAsFull() => (ProjectionWKTFull ?? ProjectionSource)?.WellKnownText;

        /// <summary>
        /// Returns this information with the bounding box reprojected to the target reference;
        /// null when the box cannot be reprojected.
        /// </summary>
        public virtual GeographicalInformation Reproject(SpatialReference target)
        {
            if (BoundingBox == null || ProjectionSource == null)
                return null;
            long xRes = Width, yRes = Height;
            var box = ProjectionSource.ReprojectTo(target, BoundingBox, ref xRes, ref yRes);
            if (box == null)
                return null;
            return new GeographicalInformation(xRes, yRes, box.TopLeftX, box.TopLeftY, box, target, null);
        }
    }
}
