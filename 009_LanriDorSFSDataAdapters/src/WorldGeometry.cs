using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// Grid computations for layer blocks; on each level the world size
    /// (or 360 degrees for lat/lon blocks) is divided by 2 to the power of the level.
    /// </summary>
    public sealed class WorldGeometry
    {
        public const double WorldSize = 40075000d;
        public const double LatlonWorldSize = 360d;
        public const double LatlonGridTolerance = 0.00001;
        public const double GridTolerance = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="WorldGeometry"/> class.
        /// </summary>
        private WorldGeometry()
        {
        }

        #region Predefined sizes

        public static readonly ReadOnlyCollection<long> PredefinedGridSize =
            new List<long> { 40075000, 20037000, 10018000, 5009000, 2504000, 1252000, 626000, 313000, 156000, 78000, 39000, 19000, 9783, 4891, 2445, 1222, 611, 305, 152, 76, 38, 19, 9 }.AsReadOnly();

        #endregion

        #region Bounding box methods

        /// <summary>
        /// Gets the bounding box for level.
        /// </summary>
        /// <param name="layerBlock">The bounding box.</param>
        /// <param name="level">The layer block level.</param>
        /// <returns>
        /// Adjusted bounding box for level with original location.
        /// </returns>
        public static LayerBlock GetBoundingBoxForLevel(LayerBlock layerBlock, int level)
        {
            if (layerBlock == null)
            {
                throw new ArgumentNullException("layerBlock");
            }

            // The level is never finer than the block's own level.
            level = Math.Min(layerBlock.Level, level);

            if (layerBlock.IsLatLon)
            {
                double actualCellWidth = LatlonWorldSize / Math.Pow(2, level);
                // The box is widened outward to whole cells, with x floored and y1 ceiled because
                // y1 is the top edge. At level 1 the cell is 180 degrees.
                LayerBlock result = new LayerBlock(Math.Floor((layerBlock.x1 + 180) / actualCellWidth) * actualCellWidth - 180,
                    Math.Ceiling((layerBlock.y1 + 90) / actualCellWidth) * actualCellWidth - 90,
                    Math.Ceiling((layerBlock.x2 + 180) / actualCellWidth) * actualCellWidth - 180,
                    Math.Floor((layerBlock.y2 + 90) / actualCellWidth) * actualCellWidth - 90, layerBlock.IsLatLon);
                // A top edge above the pole is brought back to 90.
                if (result.y1 == 270)
                    result.y1 = 90;
                return result;
            }
            else
            {
                // At level 2 a cell is 40075000 / 4 = 10018750 units wide.
                double actualGridSize = WorldSize / Math.Pow(2, level);
                return new LayerBlock(
                    Math.Floor(layerBlock.x1 / actualGridSize) * actualGridSize,
                    Math.Ceiling(layerBlock.y1 / actualGridSize) * actualGridSize,
                    Math.Ceiling(layerBlock.x2 / actualGridSize) * actualGridSize,
                    Math.Floor(layerBlock.y2 / actualGridSize) * actualGridSize, layerBlock.IsLatLon);
            }
        }

        /// <summary>
        /// Snaps the layer block to grid on the same size level.
        /// Grid is relative to (0, 0).
        /// </summary>
        /// <param name="layerBlock">The layer block.</param>
        /// <returns>
        /// Bounding box of the grid cell on the level that holds the block's centre.
        /// </returns>
        public static LayerBlock SnapToGridOnLevel(LayerBlock layerBlock, int level)
        {
            if (layerBlock.IsLatLon)
            {
                // The shift keeps the level below 31 for a correct cell width.
                double actualCellWidth = LatlonWorldSize / (1 << level);
                // Origin (x2, y1) is removed as coordinate system is not zero point located.
                double width = layerBlock.x2 - layerBlock.Width / 2;
                // This is the centre of the block, x2 minus half the width and y1 minus half the
                // height.
                double height = layerBlock.y1 - layerBlock.Height / 2;
                double x1 = Math.Floor((width + 180) / actualCellWidth) * actualCellWidth - 180;
                // The cell holding the centre is found on a grid starting at (-180, -90), and the
                // result is moved back into lon/lat.
                double y1 = Math.Ceiling((height + 90) / actualCellWidth) * actualCellWidth - 90;
                return new LayerBlock(x1, y1, x1 + actualCellWidth, y1 - actualCellWidth, layerBlock.IsLatLon);
            }
            else
            {
                double actualGridSize = WorldSize / Math.Pow(2, level);
                // Origin (x2, y1) is removed as coordinate system is not zero point located.
                double width = layerBlock.x2 - layerBlock.Width / 2;
                double height = layerBlock.y1 - layerBlock.Height / 2;
                double x1 = Math.Floor(width / actualGridSize) * actualGridSize;
                double y1 = Math.Ceiling(height / actualGridSize) * actualGridSize;
                return new LayerBlock(x1, y1, x1 + actualGridSize, y1 - actualGridSize, layerBlock.IsLatLon);
            }
        }

        /// <summary>
        /// Whether the layer block's corners are on grid.
        /// Tests if the layer Block is inside the grid.
        /// </summary>
        /// <param name="layerBlock">The layer block.</param>
        /// <returns>TRUE if layer box is valid, false otherwise</returns>
        public static bool IsOnGrid(LayerBlock layerBlock)
        {
            int level = layerBlock.Level;
            double actualGridSize = 0;
            double gridTolerance = 0;
            double xOffset = 0;
            double yOffset = 0;
            if (layerBlock.IsLatLon)
            {
                // Lat/lon grid lines are multiples of the block size from -180/-90.
                actualGridSize = LatlonWorldSize / (1 << level);
                gridTolerance = LatlonGridTolerance;
                xOffset = 180;
                yOffset = 90;
            }
            else
            {
                actualGridSize = WorldSize / (1 << level);
                // One unit of tolerance in world units, against 0.00001 degrees for lat/lon
                // blocks.
                gridTolerance = GridTolerance;
            }

            return
                Math.Abs(Math.Round(Math.Abs(layerBlock.x1 + xOffset) / actualGridSize) * actualGridSize - Math.Abs(layerBlock.x1 + xOffset)) < gridTolerance &&
                Math.Abs(Math.Round(Math.Abs(layerBlock.y1 + yOffset) / actualGridSize) * actualGridSize - Math.Abs(layerBlock.y1 + yOffset)) < gridTolerance &&
                Math.Abs(Math.Round(Math.Abs(layerBlock.x2 + xOffset) / actualGridSize) * actualGridSize - Math.Abs(layerBlock.x2 + xOffset)) < gridTolerance &&
                Math.Abs(Math.Round(Math.Abs(layerBlock.y2 + yOffset) / actualGridSize) * actualGridSize - Math.Abs(layerBlock.y2 + yOffset)) < gridTolerance;
        }

        

        /// <summary>
        /// Number of blocks in bounding box on level.
        /// </summary>
        /// <param name="boundingBox">The bounding box.</param>
        /// <param name="level">The level.</param>
        /// <returns>
        /// Number of blocks in bounding box.
        /// </returns>
        public static long NumberOfBlocksInBoundingBox(LayerBlock boundingBox, int level)
        {
            double actualGridSize = (boundingBox.IsLatLon ? LatlonWorldSize : WorldSize) / Math.Pow(2, level);
            // Each side is rounded up on its own, so a 1.5 by 2.2 cell box counts as 2 × 3 = 6
            // blocks.
            return (long)(Math.Ceiling(boundingBox.Width / actualGridSize) * Math.Ceiling(boundingBox.Height / actualGridSize));
        }

        #endregion
    }
}
