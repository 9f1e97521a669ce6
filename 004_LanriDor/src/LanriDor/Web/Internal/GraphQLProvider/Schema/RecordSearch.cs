using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Search, paging and sorting arguments of the listing queries; ids limits the result to those ids, showDeleted lists deleted items.
    /// </summary>
    public record RecordSearch(HttpContext httpContext,
        string pageName = null,
        string columnName = null,
        string searchString = null,
        int? maxRecords = null,
        int? skipRecords = null,
        string sortByColumn = null,
        bool? isOrderByDesc = null,
        bool includeSummary = false,
        bool currentSiteDataOnly = false,
        List<long> ids = null,
        bool showDeleted = false);
}
