/*
 * Holds report totals. NumOfRecords is always set, while the other counts and data totals may be
 * null.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class ReportsSummaryDto
    {
        public long NumOfRecords { get; set; }
        public long? DataStreamed { get; set; }
        public long? DataUploaded { get; set; }
        public int? NumOfLayers { get; set; }
        public int? NumOfIPs { get; set; }
        public int? NumOfSessions { get; set; }
        public int? NumOfUsers { get; set; }
    }
}
