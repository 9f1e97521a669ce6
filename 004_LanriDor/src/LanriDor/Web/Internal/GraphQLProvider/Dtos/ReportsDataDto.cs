/*
 * Holds one report record. It joins the layer, service type and size with the server, the data and
 * user sites, the group, the user and the session. It also carries optional public-project
 * details. LayerType and ServiceType use enums from the Catalog namespaces.
 */
using Catalog.Model;
using Catalog.StatisticsAPI;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class ReportsDataDto
    {
        public long LayerId { get; set; }
        public string? LayerName { get; set; }
        public SpatialItemType? LayerType { get; set; }
        public DateTime Date { get; set; }
        public SGServiceType? ServiceType { get; set; }
        public long Size { get; set; }
        public string? ServerName { get; set; }
        public string? ServerIP { get; set; }
        /// <summary>
        /// The data site and the user site are kept as separate ID and name pairs, so one record
        /// can name two different sites.
        /// </summary>
        public long DataSiteId { get; set; }
        public string? DataSiteName { get; set; }
        public long UserSiteId { get; set; }
        public string? UserSiteName { get; set; }
        public long GroupId { get; set; }
        public string? GroupName { get; set; }
        public long UserId { get; set; }
        public string? UserName { get; set; }
        public string? UserIP { get; set; }
        public string? SessionId { get; set; }
        /// <summary>
        /// IsPublicProject is a plain bool. PublicProjectId and PublicProjectName are nullable and
        /// may be null.
        /// </summary>
        public bool IsPublicProject { get; set; }
        public long? PublicProjectId { get; set; }
        public string? PublicProjectName { get; set; }
    }
}
