using System;

namespace Catalog.Model
{
    /// <summary>
    /// A background task (such as a data source scan) as recorded for all the servers of the
    /// cluster: which server runs it, its status and times.
    /// </summary>
    [Serializable]
    public class SGTask : Entity
    {
        public virtual string TaskName { get; set; }

        /// <summary>
        /// The id of the item the task works on.
        /// </summary>
        public virtual string ItemId { get; set; }

        public virtual TaskStatus Status { get; set; }

        public virtual string ServerName { get; set; }

        public virtual string ServerIp { get; set; }

        public virtual DateTime? StartAt { get; set; }

        public virtual DateTime? EndAt { get; set; }

        /// <summary>
        /// Last time the running server reported the task alive.
        /// </summary>
        public virtual DateTime? KeepAliveAt { get; set; }
    }
}
