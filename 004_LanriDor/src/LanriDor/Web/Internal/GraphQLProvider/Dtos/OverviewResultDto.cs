/*
 * Carries global and site overviews, report metadata and an error message; every member may be
 * null.
 */
using IxvaTo.Common;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class OverviewResultDto
    {
        public OverviewDto? GlobalOverviewDto { get; set; }
        public OverviewDto? SiteOverviewDto { get; set; }
        public Metadata? Metadata { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
