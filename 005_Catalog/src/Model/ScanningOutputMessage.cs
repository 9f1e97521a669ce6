using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Catalog.Model
{
    /// <summary>
    /// The messages of one data source scan, kept for the scan's report.
    /// </summary>
    [Serializable]
    public class ScanningOutputMessage : Entity
    {
        public virtual string ScanId { get; set; }

        /// <summary>
        /// Last time the row was written; rows older than an hour are deleted at start-up.
        /// </summary>
        public virtual DateTime? RowModifiedAt { get; set; }

        /// <summary>
        /// The scan's messages, by category.
        /// </summary>
        public virtual Dictionary<string, List<string>> DataObject { get; set; }

        /// <summary>
        /// Gets or sets <see cref="DataObject"/> as JSON, the stored form.
        /// </summary>
        public virtual string DataObjectString
        {
            get { return DataObject != null ? JsonConvert.SerializeObject(DataObject) : null; }
            set { DataObject = string.IsNullOrEmpty(value) ? null : JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(value); }
        }
    }
}
