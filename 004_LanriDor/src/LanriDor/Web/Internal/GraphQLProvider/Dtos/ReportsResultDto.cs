/*
 * Bundles report rows, an optional summary, metadata and an error; the row list starts empty.
 */
using IxvaTo.Common;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class ReportsResultDto
    {
        public ReportsSummaryDto? SummaryDto { get; set; }

        public List<ReportsDataDto> ReportsDataDtoList { get; set; } = new();

        public Metadata? Metadata { get; set; }
        
        public string? ErrorMessage { get; set; }
    }
}
