/*
 * Reads autocomplete query results into a list of id and value pairs. It loads the whole reader
 * into a DataTable first, then reads the EntityId and Value columns of each row by name.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;

namespace Catalog.StatisticsAPI
{
    public class AutoCompleteResult
    {
        public long EntityId { get; set; }
        public string Value { get; set; }
        
        public static List<AutoCompleteResult> CreateAutoCompleteResult(DbDataReader reader, StreamWriter writer = null)
        {
            List<AutoCompleteResult> rows = new List<AutoCompleteResult>();

            DataTable dt = new DataTable();
            dt.Load(reader);

            if (dt.Rows.Count == 0)
            {
                return rows;
            }

            foreach (DataRow dataRow in dt.Rows) 
            {
                object entityId = dataRow["EntityId"];
                // A boxed long is taken as is. Any other boxed value is unboxed as int and
                // widened, so EntityId must arrive as one of those two types.
                long id = entityId.GetType() == typeof(long) ? (long)entityId : (int)entityId;
                string value = dataRow["Value"]?.ToString();

                rows.Add(new AutoCompleteResult() { EntityId = id, Value = value });
            }
            
            return rows;
        }
    }
}
