using System.Collections.Generic;
using System.Data.Common;
using System;

namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// This class is a wrapper around a datareader, for abstracting the logic used against the database.
    /// </summary>
    internal class SFSDataSetDatabase : SFSDataSet
    {
        /// <summary>
        /// Database dataset.
        /// </summary>
        DbDataReader _data;

        /// <summary>
        /// Delegate to create a new item instance.
        /// </summary>
        SFSDataItemCreator _itemCreator;

        /// <summary>
        /// Stored here only; this class does not pass it to the items it creates.
        /// </summary>
        public bool SwitchXYRequired { get; set; }

        /// <summary>
        /// Lets each database type supply its own item wrapper for the shared reader.
        /// </summary>
        public delegate SFSDataItem SFSDataItemCreator(DbDataReader item);

        public SFSDataSetDatabase(DbDataReader data, SFSDataItemCreator itemCreator, bool switchXYRequired = false)
            : base()
        {
            _data = data;
            _itemCreator = itemCreator;
            SwitchXYRequired = switchXYRequired;
        }

        public SFSDataSetDatabase(DbDataReader data)
            : base()
        {
            _data = data;
            // Without a creator every row becomes a plain SFSDataItemDatabase, and
            // SwitchXYRequired stays false.
            _itemCreator = new SFSDataItemCreator(DefaultItemCreator);
        }

        /// <summary>
        /// Gets the database items in this collection.
        /// </summary>
        /// <value>The database items in this collection.</value>
        public override IEnumerable<SFSDataItem> Items
        {
            get
            {
                // Every item wraps the same reader, so an item is valid only until the next row is
                // read.
                while (_data.Read())
                   yield return _itemCreator(_data);
            }
        }

        /// <summary>
        /// Default delegate for creating dataitem.
        /// </summary>
        /// <param name="item">The  database datareader.</param>
        /// <returns>The database dataitem.</returns>
        private SFSDataItem DefaultItemCreator(DbDataReader item)
        {
            return new SFSDataItemDatabase(item);
        }
    }
}
