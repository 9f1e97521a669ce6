using System;

namespace Catalog.Model
{
    /// <summary>
    /// The user that owns the layers a data source's scans find.
    /// </summary>
    [Serializable]
    public class DataSourceDefaultOwner : Entity
    {
        public virtual CatalogDataSource _DataSource { get; set; }

        public virtual CatalogUser Owner { get; set; }
    }
}
