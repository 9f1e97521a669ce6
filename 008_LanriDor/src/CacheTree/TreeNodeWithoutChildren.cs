/*
 * A leaf node: it always reports one childless node, ignores counter writes, and throws
 * NotSupportedException on any access to Children.
 */
using System;

namespace LanriDor.CacheTree
{
    [Serializable()]
    public class TreeNodeWithoutChildren : AbstractTreeNode
    {
        public override AbstractTreeNode[,] Children { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override int NodesWithChildren { get { return 0; } set {  } }
        public override int NodesWithoutChildren { get { return 1; } set { } }
    }
}
