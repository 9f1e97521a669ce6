using System.Collections.Generic;
using System.Data.Common;

namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// This class is a wrapper around a data source, for abstracting the logic used to retrieve data.
    /// </summary>
    public abstract class SFSDataSet
    {
        /// <summary>
        /// Gets the SFSDataItems in this collection.
        /// </summary>
        /// <value>The SFSDataItems in this collection.</value>
        public abstract IEnumerable<SFSDataItem> Items { get; }
    }
}
