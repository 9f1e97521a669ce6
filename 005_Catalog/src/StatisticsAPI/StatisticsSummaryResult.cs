/*
 * Reads one row of aggregate counts and totals into a single object, matching columns by the
 * aliases of ReportsSummaryAllRecordsQuery.
 */
using System.Data.Common;
using System.Data;
using System.IO;

namespace Catalog.StatisticsAPI
{
    public class StatisticsSummaryResult
    {
        public long NumOfRecords { get; set; }

        /// <summary>
        /// Streamed and uploaded totals are kept apart, mirroring the summary query's two SUM
        /// columns, so neither includes the other.
        /// </summary>
        public long DataStreamed { get; set; }
        public long DataUploaded { get; set; }
        public long NumOfLayers { get; set; }
        public long NumOfIPs { get; set; }
        public long NumOfSessionIds { get; set; }
        public long NumOfUsers { get; set; }

        /// <summary>
        /// Only the first row is read, and with no row every property stays 0. A NULL aggregate,
        /// such as SUM over zero matching rows, also becomes 0.
        /// </summary>
        public static StatisticsSummaryResult CreateReportsSummary(DbDataReader reader, StreamWriter writer = null)
        {
            StatisticsSummaryResult result = new StatisticsSummaryResult();

            if (reader.Read())
            {
                result.NumOfRecords = reader.IsDBNull(reader.GetOrdinal("NumOfRecords")) ? default : reader.GetInt64("NumOfRecords");
                result.DataStreamed = reader.IsDBNull(reader.GetOrdinal("DataStreamed")) ? default : reader.GetInt64("DataStreamed");
                result.DataUploaded = reader.IsDBNull(reader.GetOrdinal("DataUploaded")) ? default : reader.GetInt64("DataUploaded");
                result.NumOfLayers = reader.IsDBNull(reader.GetOrdinal("NumOfLayers")) ? default : reader.GetInt64("NumOfLayers");
                result.NumOfIPs = reader.IsDBNull(reader.GetOrdinal("NumOfIPs")) ? default : reader.GetInt64("NumOfIPs");
                result.NumOfSessionIds = reader.IsDBNull(reader.GetOrdinal("NumOfSessionIds")) ? default : reader.GetInt64("NumOfSessionIds");
                result.NumOfUsers = reader.IsDBNull(reader.GetOrdinal("NumOfUsers")) ? default : reader.GetInt64("NumOfUsers");
            }

            return result;
        }
    }
}
