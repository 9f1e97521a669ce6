using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Catalog.Adapter
{
    /// <summary>
    /// Enclosing class fot world geometry constants and generic methods
    /// </summary>
    public sealed class WorldGeometry
    {
        #region Constructors

        /// <summary>
        /// Private constructor to prevent instantiation
        /// </summary>
        private WorldGeometry()
        {
        }

        #endregion

        #region Constants

        /// <summary>
        /// Projected world extent in ground units. Level n blocks are WorldSize / 2^n, e.g. level 1
        /// gives 20037500.
        /// </summary>
        public const double WorldSize = 40075000;
        /// <summary>
        /// Lat/lon world extent in degrees. Level 2 blocks are 360 / 4 = 90 degrees wide.
        /// </summary>
        public const double LatlonWorldSize = 360;
        public const double LatlonGridTolerance = 1e-5;
        // Tolerance to the grid - how much we may be away from the grid and still considered to be on the grid
        // Currently set to 1 meter on ground. Can be changed later.
        public const double GridTolerance = 1;

        /// <summary>
        /// Approximate, rounded block sizes by level, from level 0 (whole world) down to level 22.
        /// </summary>
        public static readonly ReadOnlyCollection<long> PredefinedGridSize
            = new List<long>(new long[] { 40075000, 20037000, 10018000, 5009000, 2504000, 1252000, 626000, 313000, 156000, 78000, 39000, 19000, 9783, 4891, 2445, 1222, 611, 305, 152, 76, 38, 19, 9 }).AsReadOnly();
        #endregion
        #region Generic methods

        /// <summary>
        /// Ensures that the given LayerBlock is on level grid or higher.
        /// </summary>
        /// <param name="layerBlock">Block LayerBlock to fit into grid on level.</param>
        /// <param name="level">Max level.</param>
        /// <returns>The snapped LayerBlock</returns>
        public static LayerBlock GetBoundingBoxForLevel(LayerBlock layerBlock, int level)
        {
            if (layerBlock == null)
            {
                throw new ArgumentNullException("layerBlock");
            }

            // we will not return larger (in terms of units per pixel) block than the current one
            level = Math.Min(layerBlock.Level, level);

            if (layerBlock.IsLatLon)
            {
                double blockSize = WorldGeometry.LatlonWorldSize / Math.Pow(2, level);
                // Shifting by +180 and +90 puts the grid origin at the south-west corner, so Floor
                // and Ceiling snap to block edges. x1 and x2 widen outward. y1 is the top, so it
                // rounds up.
                LayerBlock lb = new LayerBlock(Math.Floor((layerBlock.x1 + 180) / blockSize) * blockSize - 180,
                                               Math.Ceiling((layerBlock.y1 + 90) / blockSize) * blockSize - 90,
                                               Math.Ceiling((layerBlock.x2 + 180) / blockSize) * blockSize - 180,
                                               Math.Floor((layerBlock.y2 + 90) / blockSize) * blockSize - 90,
                                               layerBlock.IsLatLon);
                // y1 should be equal to be at least 90 not 270
                if (lb.y1 == 270)
                {
                    lb.y1 = 90;
                }

                return lb;
            }
            else
            {
                double blockSize = (WorldGeometry.WorldSize / Math.Pow(2, level));
                // Projected grids have their origin at 0. Each edge is snapped outward to a
                // multiple of blockSize.
                return new LayerBlock(Math.Floor(layerBlock.x1 / blockSize) * blockSize,
                                      Math.Ceiling(layerBlock.y1 / blockSize) * blockSize,
                                      Math.Ceiling(layerBlock.x2 / blockSize) * blockSize,
                                      Math.Floor(layerBlock.y2 / blockSize) * blockSize,
                                      layerBlock.IsLatLon);
            }
        }

        /// <summary>
        /// Ensures that the given LayerBlock is on level grid or higher.
        /// </summary>
        /// <param name="layerBlock">Block LayerBlock to fit into grid on level.</param>
        /// <param name="level">Max level.</param>
        /// <returns>The snapped LayerBlock</returns>
        public static LayerBlock SnapToGridOnLevel(LayerBlock layerBlock, int level)
        {
            if (layerBlock.IsLatLon)
            {
                // 1 << level overflows for levels of 31 and above. Math.Pow is used in the
                // projected branch.
                double blockSize = WorldGeometry.LatlonWorldSize / (1 << level);
                // Takes the block centre (x2 - Width/2 and y1 - Height/2), so the result is the
                // single grid cell that holds the centre.
                double reducedI = layerBlock.x2 - layerBlock.Width / 2;
                double reducedJ = layerBlock.y1 - layerBlock.Height / 2;
                double ii = Math.Floor((reducedI + 180) / blockSize) * blockSize - 180;
                double jj = Math.Ceiling((reducedJ + 90) / blockSize) * blockSize - 90;
                // The returned cell is exactly one block in size. y2 lies below y1 because y1 is
                // the top edge.
                return new LayerBlock(ii, jj, ii + blockSize, jj - blockSize, layerBlock.IsLatLon);
            }
            else
            {
                double blockSize = WorldGeometry.WorldSize / Math.Pow(2, level);
                double reducedI = layerBlock.x2 - layerBlock.Width / 2;
                double reducedJ = layerBlock.y1 - layerBlock.Height / 2;
                double i = Math.Floor(reducedI / blockSize) * blockSize;
                double j = Math.Ceiling(reducedJ / blockSize) * blockSize;
                return new LayerBlock(i, j, i + blockSize, j - blockSize, layerBlock.IsLatLon);
            }
        }

        /// <summary>
        /// Does the bounding box of this block fit exactly into grid on its level?
        /// </summary>
        /// <param name="layerBlock">LayerBlock to check.</param>
        /// <returns>True or false depending on wether the block is on the grid or not.</returns>
        public static bool IsOnGrid(LayerBlock layerBlock)
        {
            int level = layerBlock.Level;
            double blockSize = 0;
            double gridTolerance = 0;
            double xOffset = 0;
            double yOffset = 0;
            if (layerBlock.IsLatLon)
            {
                // Lat/lon grid lines here are multiples of blockSize from -180/-90, as
                // in the snapping methods.
                blockSize = WorldGeometry.LatlonWorldSize / (1 << level);
                gridTolerance = WorldGeometry.LatlonGridTolerance;
                xOffset = 180;
                yOffset = 90;
            }
            else
            {
                blockSize = WorldGeometry.WorldSize / (1 << level);
                gridTolerance = WorldGeometry.GridTolerance;
            }

            // Each coordinate is compared by absolute value to the nearest multiple of blockSize.
            // Negative and positive grid lines are treated the same.
            return ((Math.Abs((Math.Round(Math.Abs(layerBlock.x1 + xOffset) / blockSize) * blockSize) - Math.Abs(layerBlock.x1 + xOffset)) < gridTolerance) &&
                    (Math.Abs((Math.Round(Math.Abs(layerBlock.y1 + yOffset) / blockSize) * blockSize) - Math.Abs(layerBlock.y1 + yOffset)) < gridTolerance) &&
                    (Math.Abs((Math.Round(Math.Abs(layerBlock.x2 + xOffset) / blockSize) * blockSize) - Math.Abs(layerBlock.x2 + xOffset)) < gridTolerance) &&
                    (Math.Abs((Math.Round(Math.Abs(layerBlock.y2 + yOffset) / blockSize) * blockSize) - Math.Abs(layerBlock.y2 + yOffset)) < gridTolerance));
        }

        /// <summary>
        /// Computes the number of blocks are within a the layerBlock earth (world) given a specified level.
        /// </summary>
        /// <param name="boundingBox">a bounding box </param>
        /// <param name="level">The actual level</param>
        /// <returns>The number of blocks are within the earth (world)</returns>
        public static long NumberOfBlocksInBoundingBox(LayerBlock boundingBox, int level)
        {
            double worldSize = boundingBox.IsLatLon ? WorldGeometry.LatlonWorldSize : WorldGeometry.WorldSize;

            double blockSize = worldSize / Math.Pow(2, level);
            // Partial blocks count as whole blocks on each axis. A 1.5 x 2.2 block area gives 2 *
            // 3 = 6 blocks.
            return (long)(Math.Ceiling(boundingBox.Width / blockSize) * Math.Ceiling(boundingBox.Height / blockSize));
        }

        #endregion
    }
}
