/*
 * Describes one statistics record before it is written, linking layer, site, group, user and
 * public-project objects with server, request, upload and size values. GetHashCode combines the
 * fields that identify a record, so rows that differ only in totals or within the same UTC hour
 * hash alike.
 */
using System;
using Catalog.Model;

namespace Catalog.StatisticsAPI
{
    public class StatisticInputRow
    {
        public StatisticInputRow()
        { }

        public SpatialItem Layer { get; set; }
        public DateTime ExecutionDt { get; set; } 
        public SGServiceType ServiceTypeId { get; set; }
        public string ServerName { get; set; }
        public string ServerIP { get; set; }
        public CatalogSite RowSite { get; set; }
        public CatalogGroup RowGroup { get; set; }
        public CatalogUser RowUser { get; set; }
        private string _RequestIP { get; set; }
        public string RequestIP 
        {
            get
            { 
                // Null and empty both read as "unknown", which lets GetHashCode call
                // RequestIP.GetHashCode without a null check; SessionId works the same way.
                if (!string.IsNullOrEmpty(_RequestIP)) { return _RequestIP; } else { return "unknown"; }
            } 
            set { _RequestIP = value; }
        }
        private string _SessionId { get; set; }
        public string SessionId 
        {
            get
            {
                if (!String.IsNullOrEmpty(_SessionId)) { return _SessionId; } else { return "unknown"; }
            }
            set { _SessionId = value; } 
        }
        public SpatialItem PublicProjectLayer { get; set; }

        public string UploadFullPath { get; set; }
        public string UploadFileName { get; set; }
        public long FileOriginalSize { get; set; }
        public long TotalUploaded { get; set; }
        public long Size { get; set; }
        public long TotalSize { get; set; }
        public long TotalRequests { get; set; }
        
        /// <summary>
        /// Starts at 17 and, for each field, multiplies by 23 and adds that field's hash; in the
        /// default unchecked context, overflow wraps. Layer, RowSite, ServerName and ServerIP must
        /// be non-null. A null RowUser adds 0, and only whether PublicProjectLayer is present
        /// counts.
        /// </summary>
        public int GetHashCode(TargetTableEnum targetTableEnum) 
        {
            // We must exclude totalSize and totalRequests from the hash since they change between the first row to the following rows.
            int hash = 17;
            hash = hash * 23 + Layer.Id.GetHashCode();
            hash = hash * 23 + ServiceTypeId.GetHashCode();
            hash = hash * 23 + ServerName.GetHashCode();
            hash = hash * 23 + ServerIP.GetHashCode();
            hash = hash * 23 + RowSite.Id.GetHashCode();
            hash = hash * 23 + (RowUser != null ? RowUser.Id.GetHashCode() : 0);
            hash = hash * 23 + RequestIP.GetHashCode();
            hash = hash * 23 + SessionId.GetHashCode();
            hash = hash * 23 + (PublicProjectLayer != null).GetHashCode();
            hash = hash * 23 + (UploadFullPath ?? "").GetHashCode();

            // Truncates to the hour in UTC: 10:47:31.250 loses 31 s and 47 min to become
            // 10:00:00.250, and the format string below drops the milliseconds.
            DateTime ExecutionDtClone = ExecutionDt.ToUniversalTime()
                .AddSeconds(-ExecutionDt.Second)
                .AddMinutes(-ExecutionDt.Minute);

            // String hashes in .NET vary between processes, so the result is only comparable
            // within one run.
            hash = hash * 23 + ExecutionDtClone.ToString("yyyy-MM-dd HH:mm:ss").GetHashCode();
            return hash;
        }  
    }       
}
