using System;
using System.Collections.Generic;
using LanriDor.SFSDataAdapters;

namespace LanriDor.CacheCreation
{
    /// <summary>
    /// Walks the cache grid of a layer depth first, from a block down to a level: each block's
    /// children are the cells of half its width that tile it (a lat/lon world block of 360 by 180
    /// has two). MoveNextBlockPruningChildren skips the current block's children.
    /// </summary>
    public class GridEnumerator
    {
        private readonly Stack<LayerBlock> _blocks = new Stack<LayerBlock>();
        private readonly int _maxLevel;

        public GridEnumerator(LayerBlock root, int maxLevel, LayerInfo layerInfo)
        {
            _maxLevel = maxLevel;
            LayerInfo = layerInfo;
            _blocks.Push(root);
        }

        /// <summary>The layer the blocks are enumerated for.</summary>
        public LayerInfo LayerInfo { get; private set; }

        public bool Finished()
        {
            return _blocks.Count == 0;
        }

        public LayerBlock GetCurrentBlock()
        {
            return _blocks.Peek();
        }

        public void MoveNextBlock()
        {
            LayerBlock block = _blocks.Pop();
            if (block.Level >= _maxLevel)
                return;
            double cell = block.Width / 2;
            int columns = Math.Max(1, (int)Math.Round(block.Width / cell));
            int rows = Math.Max(1, (int)Math.Round(block.Height / cell));
            // Pushed last to first, so the top left child comes out next.
            for (int row = rows - 1; row >= 0; row--)
            {
                for (int column = columns - 1; column >= 0; column--)
                {
                    double x1 = block.x1 + column * cell;
                    double y1 = block.y1 - row * cell;
                    _blocks.Push(new LayerBlock(x1, y1, x1 + cell, y1 - cell, block.IsLatLon));
                }
            }
        }

        public void MoveNextBlockPruningChildren()
        {
            _blocks.Pop();
        }
    }
}
