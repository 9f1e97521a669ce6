using System;
using System.Collections.Generic;
using LanriDor.Settings;
using LanriDor.SFSDataAdapters;

namespace LanriDor.CacheTree
{
    /// <summary>
    /// Per-layer spatial tree recording which map blocks hold no data, so empty requests can be
    /// answered without querying the provider. Nodes expire by the layer's time rule and are
    /// rebuilt on the next lookup.
    /// </summary>
    [Serializable()]
    public class CacheTree
    {
        private const int TREE_LEVEL_WIDTH = 8; // the number of nodes in each vertex of the tree
        private AbstractTreeNode _root;
        private int _maxDepth;
        private DateTime _creationDateTime;
        private string _layerName;

        public CacheTree(string layerName, int maxLevel)
        {
            maxLevel = Math.Max(maxLevel, 1); // can't be zero or negative

            // Each level below the root splits by 8 per axis, which is 3 zoom levels. Example:
            // maxLevel 10 gives depth (9)/3 = 3 and root width 2^(10-9) = 2, so 2*8*8*8 = 1024 =
            // 2^10 cells per axis.
            _maxDepth = (maxLevel - 1) / (int) Math.Log(TREE_LEVEL_WIDTH, 2);
            int width = (int) Math.Pow(2, maxLevel - (int) Math.Log(TREE_LEVEL_WIDTH, 2)*_maxDepth);
            _root = new TreeNodeWithChildren();
            _root.Children = new AbstractTreeNode[width, width];
            _layerName = layerName;
            _creationDateTime = DateTime.Now;
        }

        public int NodesWithChildren { get { return _root.NodesWithChildren; } }
        public int NodesWithoutChildren { get { return _root.NodesWithoutChildren; } }

        public long MemorySize
        {
            // Rough memory estimate: 88 bytes per inner node and 12 per leaf.
            get { return NodesWithChildren * 88 + NodesWithoutChildren * 12; }
        }

        public string LayerName
        {
            get { return _layerName; }
            set { _layerName = value; }
        }

        public bool IsEmpty(LayerBlock block)
        {
            // A null block is reported as not empty, so the caller goes on to fetch data.
            if (block == null )
                return false;
            Layer layer = SFSSettings.Instance.GetLayer(null, _layerName);
            if (layer == null)
                throw new Exception("Requested typename not found: " + _layerName);
            var globalBlock = WorldGeometry.GetBoundingBoxForLevel(layer.BoundingBox, 0);
            double x = globalBlock.x1;
            double y = globalBlock.y1;
            double width = globalBlock.Width;
            int depth = 0;
            var current = _root;
            List<AbstractTreeNode> chain = new List<AbstractTreeNode>();
            // chain holds every node on the path so the subtree counts on each ancestor can be
            // kept in step when a node is replaced.
            while (true) // go down the tree until you got to the leaf or to a node which is dead (expired)
            {
                // prepare for iteration
                chain.Add(current);
                var currentBlockWidth = width / current.Children.GetLength(0);
                // Stops when the cell at this level is already smaller than the block; the tree
                // cannot answer for a block spanning several cells, so it reports not empty.
                if (currentBlockWidth < block.Width) // if we are too deep in the tree (the block is too small)
                    return false;
                int xIdx = (int)Math.Floor((block.x1 - x) / currentBlockWidth);
                // Rows count downward from the top edge y1, so y decreases as yIdx grows.
                int yIdx = (int)Math.Floor((y - block.y1) / currentBlockWidth);
                bool isNewNode = false;
                AbstractTreeNode nextNode = null;
                try
                {
                    // An index outside the array is swallowed and treated as a missing child;
                    // AttachNode then writes to that same index and throws.
                    nextNode = current.Children[xIdx, yIdx];
                }
                catch { }
                if (nextNode == null || Expired(nextNode)) // we didn't reach a leaf, we got to a dead branch,  need to create nodes or recheck nodes
                {
                    LayerBlock nextNodeDimensions = new LayerBlock(x + xIdx * currentBlockWidth, y - yIdx * currentBlockWidth,
                        x + xIdx * currentBlockWidth + currentBlockWidth, y - yIdx * currentBlockWidth - currentBlockWidth, block.IsLatLon);
                    // The old subtree's counts are removed from every ancestor before the new
                    // node's counts are added.
                    if (nextNode != null) // nextNode is a dead branch
                    {
                        foreach (var item in chain)
                        {
                            item.NodesWithChildren -= nextNode.NodesWithChildren;
                            item.NodesWithoutChildren -= nextNode.NodesWithoutChildren;
                        }
                    }
                    nextNode = AttachNode(current, xIdx, yIdx, DepthIsPenultimate(depth), nextNodeDimensions);
                    foreach (var item in chain)
                    {
                        item.NodesWithChildren += nextNode.NodesWithChildren;
                        item.NodesWithoutChildren += nextNode.NodesWithoutChildren;
                    }
                    isNewNode = true; // nextNode is new
                }
                // A freshly built node has just asked the provider about its whole block, so its
                // answer holds without descending further.
                if (DepthIsPenultimate(depth) || nextNode.IsEmpty || isNewNode)  //if we are at the final level return the isEmpty of the node,  , or if we got to a node which is not expired
                    return nextNode.IsEmpty;
                // otherwise continue iterating deeper to find a leaf
                x = x + xIdx * currentBlockWidth;
                y = y - yIdx * currentBlockWidth;
                width = currentBlockWidth;
                depth++;
                // Marks the node as recently visited; on inner nodes this time is recorded but
                // never checked for expiry.
                current.CreationTime = (long)DateTime.Now.Subtract(_creationDateTime).TotalMinutes; //record the time in which the last node was checked (including empty considerations)
                current = nextNode; // we will take another iteration deeper
            }
        }

        private bool DepthIsPenultimate(int depth)
        {
            return ((depth + 1) >= _maxDepth);
        }

        /// <summary>
        /// Leaves are used at the last level or when the block is empty, since an empty block has
        /// nothing below it to split.
        /// </summary>
        private AbstractTreeNode AttachNode(AbstractTreeNode parentNode, int x, int y, bool depthIsPenultimate, LayerBlock nodeDimentions)
        {
            bool isEMpty = IfBlockIsEmpty(nodeDimentions);
            AbstractTreeNode nextNode=null;
            if (depthIsPenultimate || isEMpty)
            {
                nextNode = new TreeNodeWithoutChildren();
            }
            else
            {
                nextNode = new TreeNodeWithChildren();
                nextNode.Children = new AbstractTreeNode[TREE_LEVEL_WIDTH, TREE_LEVEL_WIDTH];
            }
            nextNode.IsEmpty = isEMpty;
            nextNode.CreationTime = (long)DateTime.Now.Subtract(_creationDateTime).TotalMinutes; //record the time of this node creation
            parentNode.Children[x, y] = nextNode;
            return nextNode;
        }

        private bool IfBlockIsEmpty(LayerBlock nodeDimentions)
        {
            Layer layer = SFSSettings.Instance.GetLayer(null, _layerName);
            if (layer == null)
                throw new Exception("Requested typename not found: " + _layerName);
            IWFSDataProvider wfsDataProvider = layer.DataSource.GetAdapterInstance<IWFSDataProvider>();
            try
            {
                wfsDataProvider.OpenConnection(layer.ID, layer.Name, layer.FullPath, false);
                return !wfsDataProvider.IsExistsData(nodeDimentions); // block is empty if there is no data in it
            }
            catch
            {
                // Provider errors count as not empty, so a failure never hides real data.
                return false;
            }
            finally
            {
                wfsDataProvider.CloseConnection();
            }
        }

        private bool Expired(AbstractTreeNode node)
        {
            Layer layer = SFSSettings.Instance.GetLayer(null, _layerName);
            if (layer == null)
                throw new Exception("Requested typename not found: " + _layerName);
            // Node times are minutes since the tree was created, stored in three bytes (see
            // AbstractTreeNode).
            var nodeDate = _creationDateTime.AddMinutes(node.CreationTime);
            return layer.IsTimeExpired(nodeDate);
        }
    }
}
