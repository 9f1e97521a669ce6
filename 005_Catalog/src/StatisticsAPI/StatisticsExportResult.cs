/*
 * Streams report rows from a DbDataReader to a StreamWriter as CSV. It writes a fixed header line,
 * then one line per row built by StatisticOutputRow.BuildReportsRow and escaped field by field.
 */
using System;
using System.Data.Common;
using System.IO;

namespace Catalog.StatisticsAPI
{
    public class StatisticsExportResult 
    {
        public string ExportId { get; set; }

        public static object ExportReportsRows(DbDataReader reader, StreamWriter writer)
        {
            writer.WriteLine("ServiceType,Date,LayerId,LayerName,LayerType,ServerName,DataSiteId,DataSiteName,UserSiteId,UserSiteName,GroupId,GroupName,UserId,Username,RequestIP,SessionId,IsPublicProject," +
                "PublicProjectId,PublicProjectName,StreamSize,UploadSize");
            
            while (reader.Read())
            {
                StatisticOutputRow row = StatisticOutputRow.BuildReportsRow(reader);
                // Fields follow the header order. Size goes to StreamSize for every non-Upload row
                // and to UploadSize for Upload rows, with 0 in the other column. For example, an
                // Upload row of size 500 ends with ",0,500".
                string line = 
                        EscapeValue(row.ServiceType) + "," +
                        EscapeValue(row.ExecutionDt) + "," +
                        EscapeValue(row.LayerId) + "," +
                        EscapeValue(row.LayerName) + "," +
                        EscapeValue(row.LayerType) + "," +
                        EscapeValue(row.ServerName) + "," +
                        EscapeValue(row.DataSiteId) + "," +
                        EscapeValue(row.DataSiteName) + "," +
                        EscapeValue(row.UserSiteId) + "," +
                        EscapeValue(row.UserSiteName) + "," +
                        EscapeValue(row.GroupId) + "," +
                        EscapeValue(row.GroupName) + "," +
                        EscapeValue(row.UserId) + "," +
                        EscapeValue(row.Username) + "," +
                        EscapeValue(row.RequestIP) + "," +
                        EscapeValue(row.SessionId) + "," +
                        EscapeValue(row.IsPublicProject) + "," +
                        EscapeValue(row.PublicProjectId) + "," +
                        EscapeValue(row.PublicProjectName) + "," +
                        (row.ServiceType != SGServiceType.Upload ? EscapeValue(row.Size) : "0") + "," +
                        (row.ServiceType == SGServiceType.Upload ? EscapeValue(row.Size) : "0");
                writer.WriteLine(line);
            }

            // The reader has been read to the end; true is returned boxed as object.
            return true;
        }

        /// <summary>
        /// Only strings are quoted, with inner quotes doubled, so He said "hi" becomes "He said
        /// ""hi""". Null becomes an empty field, and other values use ToString, so dates, enums and
        /// booleans keep their default formatting.
        /// </summary>
        public static string EscapeValue(object value)
        {
            return value?.GetType() == typeof(string) ? "\"" + value.ToString().Replace("\"", "\"\"") + "\"" : value == null ? "" : value.ToString();
        }
    }
}
