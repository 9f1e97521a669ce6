using System;

namespace Catalog.Model
{
    /// <summary>
    /// A group of users of a site, with its upload data source, activation, expiry and limits.
    /// </summary>
    [Serializable]
    public class CatalogGroup : Entity
    {
        public virtual string Name { get; set; }

        public virtual string Description { get; set; }

        public virtual CatalogSite Site { get; set; }

        /// <summary>
        /// The data source the group's uploads go to.
        /// </summary>
        public virtual CatalogDataSource _DataSource { get; set; }

        public virtual bool IsActive { get; set; }

        public virtual DateTime ExpireDate { get; set; }

        public virtual bool LimitSessionsFlag { get; set; }

        public virtual long LimitSessionsValue { get; set; }

        public virtual bool LimitStorageFlag { get; set; }

        public virtual long LimitStorageValueMB { get; set; }

        public virtual string DataSourceName => _DataSource?.Name;

        /// <summary>
        /// Size of the group's files (not stored: filled by whoever reads it, e.g. from CatalogAPI.GetTotalFileSizeByGroupId).
        /// </summary>
        public virtual long TotalFileSize { get; set; }
    }
}
