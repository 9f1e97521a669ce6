using System;

namespace Catalog.Model
{
    /// <summary>
    /// One access grant on a layer: view or edit, to one site, group or user.
    /// </summary>
    [Serializable]
    public class LayerAccess : Entity
    {
        public virtual SpatialItem Layer { get; set; }

        public virtual AccessType Access { get; set; }

        /// <summary>
        /// The site given access, or null.
        /// </summary>
        public virtual CatalogSite Site { get; set; }

        /// <summary>
        /// The group given access, or null.
        /// </summary>
        public virtual CatalogGroup Group { get; set; }

        /// <summary>
        /// The user given access, or null.
        /// </summary>
        public virtual CatalogUser User { get; set; }
    }
}
