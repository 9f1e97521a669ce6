using System;

namespace Catalog.Model
{
    /// <summary>
    /// One uploaded version of a project layer: its file and its contained layers.
    /// </summary>
    [Serializable]
    public class ProjectVersionings : Entity
    {
        public virtual SpatialItem CatalogItem { get; set; }

        public virtual FileRepository FileRepository { get; set; }

        /// <summary>
        /// The contained layer ids of a fly project, as JSON.
        /// </summary>
        public virtual string FlyContainedLayersArray { get; set; }

        public virtual DateTime CreatedAt { get; set; }
    }
}
