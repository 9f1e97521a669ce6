/*
 * Holds the available report types and an error message; both must be set.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class ReportTypesDto
    {
        public required List<ReportTypeDto> ReportTypesDtoList { get; set; }

        public required string ErrorMessage { get; set; }
    }
}
