using System;

namespace Catalog.Model
{
    /// <summary>
    /// A data source of a site: a scanned folder, the upload folder or a spatial database, with
    /// its connection, scanning schedule and the publish levels given to the layers it finds.
    /// </summary>
    [Serializable]
    public class CatalogDataSource : Entity
    {
        public virtual string Name { get; set; }

        public virtual string Description { get; set; }

        public virtual CatalogSite Site { get; set; }

        public virtual CatalogDataSourceType DataSourceType { get; set; }

        /// <summary>
        /// The folder of a folder source, or the file of a file source.
        /// </summary>
        public virtual string ConnPath { get; set; }

        public virtual string ConnServer { get; set; }

        public virtual string ConnPort { get; set; }

        public virtual string ConnDatabase { get; set; }

        public virtual string ConnServiceName { get; set; }

        public virtual string ConnUsername { get; set; }

        public virtual string ConnPassword { get; set; }

        public virtual bool IsDeleted { get; set; }

        public virtual bool AutoScan { get; set; }

        /// <summary>
        /// Minutes between automatic scans.
        /// </summary>
        public virtual long AutoScanPeriod { get; set; }

        /// <summary>
        /// Scan every source even when it has not changed since the last scan.
        /// </summary>
        public virtual bool ForceScan { get; set; }

        public virtual DateTime? LastScanAt { get; set; }

        /// <summary>
        /// Skip computing bounding boxes while scanning.
        /// </summary>
        public virtual bool SkipBBOXCalc { get; set; }

        /// <summary>
        /// The category new layers of this source are put in.
        /// </summary>
        public virtual Category DefaultCategory { get; set; }

        /// <summary>
        /// The default owner set by the last save (stored in its own table by UpdateDataSourceDefaultOwner).
        /// </summary>
        public virtual DataSourceDefaultOwner DataSourceDefaultOwner { get; set; }

        /// <summary>
        /// The read level given to the layers found by the last scan.
        /// </summary>
        public virtual PublishLevel LastReadLevel { get; set; }

        public virtual PublishLevel LastWriteLevel { get; set; }

        /// <summary>
        /// The entities given read access to the layers found by the last scan, as JSON.
        /// </summary>
        public virtual string LastReadSelectedEntities { get; set; }

        public virtual string LastWriteSelectedEntities { get; set; }

        /// <summary>
        /// The connection for messages: the path of a folder source, otherwise server and
        /// database, without the password.
        /// </summary>
        public virtual string ConnectionStringForDisplay =>
            !string.IsNullOrEmpty(ConnPath) ? ConnPath
                : $"{ConnServer}{(string.IsNullOrEmpty(ConnPort) ? "" : ":" + ConnPort)}/{ConnDatabase ?? ConnServiceName}";

        /// <summary>
        /// Marks the password as set up: the stored password is kept as it is.
        /// </summary>
        /// <returns>True when the data source changed and must be saved</returns>
        public virtual bool InitDataSourcePassword()
        {
            return false;
        }
    }
}
