using System;

namespace Catalog.Model
{
    /// <summary>
    /// An alias name a layer can be requested by.
    /// </summary>
    [Serializable]
    public class LayerAlias : Entity
    {
        public virtual string Alias { get; set; }

        /// <summary>
        /// The site the alias belongs to.
        /// </summary>
        public virtual CatalogSite Site { get; set; }

        public virtual bool IsDeleted { get; set; }

        /// <summary>
        /// Whether the alias is reserved across all sites, and its sequence number.
        /// </summary>
        public virtual bool IsGlobalAlias { get; set; }

        public virtual long Seq { get; set; }

        /// <summary>
        /// The key the alias is looked up by: the alias in lower case.
        /// </summary>
        public virtual string AliasSite => Alias?.ToLower();
    }
}
