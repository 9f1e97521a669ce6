/*
 * A tree node for grouping layers: each branch holds its child branches and the layers placed
 * directly under it.
 */
using System.Collections.Generic;
using Catalog.Model;

namespace LanriDor.Settings
{
    public class CategoryBranch
    {
        public string Path { get; set; }
        public string Name { get; set; }

        public List<CategoryBranch> CategoryBranches { get; set; }
        public List<Layer> CurrentCatergoryLayers { get; set; }

        /// <summary>
        /// Both lists start empty, so callers can add children and layers without null checks.
        /// </summary>
        public CategoryBranch()
        {
            CategoryBranches = new List<CategoryBranch>();
            CurrentCatergoryLayers = new List<Layer>();
        }
    }
}
