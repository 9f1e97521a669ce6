/*
 * An inner tree node that holds a child grid. Its counters start at 1 and 0 so that a new node
 * counts itself, and CacheTree adds or subtracts subtree totals through the setters.
 */
using System;

namespace LanriDor.CacheTree
{
    [Serializable()]
    public class TreeNodeWithChildren : AbstractTreeNode
    {
        private AbstractTreeNode[,] _children;
        private int _nodesWithChildren = 1;
        private int _nodesWithoutChildren = 0;

        public override AbstractTreeNode[,] Children { get { return _children; } set { _children = value; } }
        public override int NodesWithChildren { get { return _nodesWithChildren; } set { _nodesWithChildren = value; } }
        public override int NodesWithoutChildren { get { return _nodesWithoutChildren; } set { _nodesWithoutChildren = value; } }
    }
}
