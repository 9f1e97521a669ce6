/*
 * Describes one system operation record. It covers when it happened and its severity, type and
 * operation. It names the target site, operator group, user and role, and the server. It also has
 * a title and whether the current user has seen it. The enums come from Catalog.Model and
 * IxvaTo.Common.
 */
using Catalog.Model;
using IxvaTo.Common;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class ReportsSystemOperationsDto
    {
        public long Id { get; set; }
        public DateTime Date { get; set; }
        public MessageLevel? Severity { get; set; }
        public OperationTypeEnum? OperationType { get; set; }
        public OperationEnum? Operation { get; set; }
        public string? TargetSiteName { get; set; }
        public string? OperatorGroupName { get; set; }
        public string? OperatorUserName { get; set; }
        public UserPermissionType? OperatorUserRole { get; set; }
        public string? ServerName { get; set; }
        public string? ServerIP { get; set; }
        public string? Title { get; set; }
        /// <summary>
        /// SeenByUser is a plain bool, so it is always present, unlike the nullable enum members.
        /// </summary>
        public bool SeenByUser { get; set; }
    }
}
