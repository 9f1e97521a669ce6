/*
 * Pairs a report type's string identifier with its display name.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class ReportTypeDto
    {
        public string? Id { get; set; }

        public string? Name { get; set; }
    }
}
