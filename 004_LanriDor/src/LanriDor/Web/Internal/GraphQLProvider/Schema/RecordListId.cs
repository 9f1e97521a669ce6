using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// The layer ids of a restore and its select-all flag together.
    /// </summary>
    public record RecordListId(HttpContext httpContext,
        List<long> ids,
        bool isSelectAll);
}
