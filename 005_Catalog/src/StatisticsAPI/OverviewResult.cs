/*
 * Reads overview rows from a DbDataReader, each row being a date with a distinct-session count and
 * streamed and uploaded totals. The rows come back either as one global list or grouped into lists
 * keyed by site id. The two static builders fill the two collections that an OverviewResult then
 * holds. The column names they read match the aliases selected by ServerOverviewQuery and
 * SiteOverviewQuery. NULL counts and totals become 0.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;

namespace Catalog.StatisticsAPI
{
    /// <summary>
    /// One overview row: the grouped execution date, the distinct session count, and the streamed
    /// and uploaded totals for that date.
    /// </summary>
    public class OverviewItem 
    {
        public DateTime Date { get; set; }
        public long NumOfSessionIds { get; set; }
        public long DataStreamed { get; set; }
        public long DataUploaded { get; set; }
    }
    
    public class OverviewResult
    {
        private List<OverviewItem> m_OverviewGlobal { get; set; }
        private Dictionary<long, List<OverviewItem>> m_OverviewPerSite { get; set; }

        /// <summary>
        /// Starts with empty collections, so the global getter returns an empty list before any
        /// data is supplied.
        /// </summary>
        public OverviewResult()
        {
            m_OverviewGlobal = new List<OverviewItem>();
            m_OverviewPerSite = new Dictionary<long, List<OverviewItem>>();
        }

        public OverviewResult(List<OverviewItem> overviewGlobal, Dictionary<long, List<OverviewItem>> overviewPerSite) 
        {
            m_OverviewGlobal = overviewGlobal;
            m_OverviewPerSite = overviewPerSite;
        }

        /// <summary>
        /// Returns a new list holding the same item objects. Callers can add or remove entries
        /// without touching the stored list, but edits to the items themselves are shared.
        /// </summary>
        public List<OverviewItem> GetOverviewGlobal()
        {
            return new List<OverviewItem>(m_OverviewGlobal);
        }
        
        /// <summary>
        /// Unlike the global getter, this returns the stored list itself, and null rather than an
        /// empty list when the site has no rows.
        /// </summary>
        public List<OverviewItem> GetOverviewBySiteId(long siteId)
        {
            return m_OverviewPerSite.ContainsKey(siteId) ? m_OverviewPerSite[siteId] : null;
        }

        public static List<OverviewItem> CreateOverviewGlobalResult(DbDataReader reader, StreamWriter writer)
        {
            List<OverviewItem> overviewGlobal = new List<OverviewItem>();

            while (reader.Read())
            {
                OverviewItem overviewItem = new OverviewItem();

                // Date is read as text and parsed as UTC with the invariant culture. If parsing
                // fails, the out value stays DateTime.MinValue and is stored as is.
                DateTime.TryParse(reader.GetString("Date"), CultureInfo.InvariantCulture.DateTimeFormat, 
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime dateTime);
                overviewItem.Date = dateTime;
                overviewItem.NumOfSessionIds = reader.IsDBNull(reader.GetOrdinal("NumOfSessionIds")) ? 0 : reader.GetInt64("NumOfSessionIds");
                overviewItem.DataStreamed = reader.IsDBNull(reader.GetOrdinal("DataStreamed")) ? 0 : reader.GetInt64("DataStreamed");
                overviewItem.DataUploaded = reader.IsDBNull(reader.GetOrdinal("DataUploaded")) ? 0 : reader.GetInt64("DataUploaded");

                overviewGlobal.Add(overviewItem);
            }

            return overviewGlobal;
        }

        public static Dictionary<long, List<OverviewItem>> CreateOverviewPerSiteResult(DbDataReader reader, StreamWriter writer)
        {
            Dictionary<long, List<OverviewItem>> overviewPerSite = new Dictionary<long, List<OverviewItem>>();

            while (reader.Read())
            {
                OverviewItem overviewItem = new OverviewItem();

                DateTime.TryParse(reader.GetString("Date"), CultureInfo.InvariantCulture.DateTimeFormat,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime dateTime);
                overviewItem.Date = dateTime;
                overviewItem.NumOfSessionIds = reader.IsDBNull(reader.GetOrdinal("NumOfSessionIds")) ? 0 : reader.GetInt64("NumOfSessionIds");
                overviewItem.DataStreamed = reader.IsDBNull(reader.GetOrdinal("DataStreamed")) ? 0 : reader.GetInt64("DataStreamed");
                overviewItem.DataUploaded = reader.IsDBNull(reader.GetOrdinal("DataUploaded")) ? 0 : reader.GetInt64("DataUploaded");
                
                // Rows whose site id is NULL or 0 are dropped and appear in no per-site list. For
                // example, rows for sites 5, 0 and 5 give one key, 5, with two items.
                long siteId = reader.IsDBNull(reader.GetOrdinal("SiteId")) ? 0 : reader.GetInt64("SiteId");
                if(siteId != 0)
                {
                    if (!overviewPerSite.ContainsKey(siteId)) 
                    { 
                        overviewPerSite.Add(siteId, new List<OverviewItem>() { overviewItem }); 
                    } 
                    else 
                    {
                        overviewPerSite[siteId].Add(overviewItem);
                    }
                }
            }

            return overviewPerSite;
        }
    }
}
