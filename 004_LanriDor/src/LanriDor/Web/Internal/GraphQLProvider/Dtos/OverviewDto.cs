/*
 * Summarises server state: an uptime timestamp, the server count, current and maximum sessions,
 * and per-item overview entries.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class OverviewDto
{
    public System.DateTime Uptime { get; set; }
    public int NumOfServers { get; set; }
    public int CurrentSessions { get; set; }
    public int MaxSessions { get; set; }
    public List<OverviewItemDto> OverviewItemsDto { get; set; }
}
