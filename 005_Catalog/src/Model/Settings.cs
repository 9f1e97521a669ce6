using System;

namespace Catalog.Model
{
    /// <summary>
    /// A key/value setting of a site, or a global one when IsGlobalSetting is set.
    /// </summary>
    [Serializable]
    public class Settings : Entity
    {
        public virtual string Key { get; set; }

        public virtual object Value { get; set; }

        /// <summary>
        /// The full name of the value's type.
        /// </summary>
        public virtual string ValueType { get; set; }

        /// <summary>
        /// The site, or null for a global setting.
        /// </summary>
        public virtual CatalogSite Site { get; set; }

        public virtual bool IsGlobalSetting { get; set; }

        /// <summary>
        /// Last time the row was written.
        /// </summary>
        public virtual DateTime? RowModifiedAt { get; set; }
    }
}
