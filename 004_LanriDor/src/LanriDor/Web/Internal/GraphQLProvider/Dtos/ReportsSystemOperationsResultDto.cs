/*
 * Holds operation rows, a summary, metadata and an error; list and summary start non-null.
 */
using IxvaTo.Common;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class ReportsSystemOperationsResultDto
    {
        public List<ReportsSystemOperationsDto> ReportsSystemOperationsDtoList { get; set; } = new();
        public ReportsSummaryDto SummaryDto { get; set; } = new();
        public Metadata? Metadata { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
