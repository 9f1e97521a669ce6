/*
 * Holds one day's totals: date, session-id count, and bytes streamed and uploaded.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class OverviewItemDto
    {
        public DateTime Date { get; set; }
        public long NumOfSessionIds { get; set; }
        public long DataStreamed { get; set; }
        public long DataUploaded { get; set; }
    }
}
