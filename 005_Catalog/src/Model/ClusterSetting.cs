using System;

namespace Catalog.Model
{
    /// <summary>
    /// The settings shared by all the servers of a cluster (one row).
    /// </summary>
    [Serializable]
    public class ClusterSetting : Entity
    {
        /// <summary>
        /// The cluster's global sessions, protected (see CatalogAPI.Protect).
        /// </summary>
        public virtual string GlobalSessions { get; set; }
    }
}
