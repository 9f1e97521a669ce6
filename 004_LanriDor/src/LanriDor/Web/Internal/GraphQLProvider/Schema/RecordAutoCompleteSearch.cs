/*
 * Defines a positional record that groups the current HTTP context with a page name, column name,
 * search string, two optional counts and a list of ids to exclude.
 */
using HotChocolate;
using HotChocolate.Types;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// The two counts may be null, and extraParameters may be left out, in which case it is null.
    /// The excludeIds list is kept as the same reference, so later changes to it show through.
    /// </summary>
    public record RecordAutoCompleteSearch(HttpContext httpContext, 
        String pageName, 
        String columnName, 
        String searchString, 
        int? maxRecords, 
        int? skipRecords, 
        List<long> excludeIds,
        LayerExtraParametersInput? extraParameters = null);
}
