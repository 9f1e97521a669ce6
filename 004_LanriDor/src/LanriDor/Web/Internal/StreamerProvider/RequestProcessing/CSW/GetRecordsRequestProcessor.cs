/*
 * Executes a CSW GetRecords request against the catalog. A validate request is answered by echoing
 * the post body in an acknowledgement. Otherwise the catalog query text becomes a catalog filter
 * string, narrowed by requested types and tag, and is run through CatalogAPI for the current site.
 * The results are filtered by item type, requested categories and read authorization. The
 * remaining items are written either as application data or as a paged GetRecordsResponse whose
 * record shape follows the requested element set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Catalog.Model;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using LanriDor.Settings;
using IxvaTo.Common;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW
{
    public class GetRecordsRequestProcessor : CSWRequestProcessor
    {
        /// <summary>
        /// Items of these types are removed from every search result before categories,
        /// authorization, counting and paging.
        /// </summary>
        private List<SpatialItemType> m_IgnoreSpatialTypes = new List<SpatialItemType>() {SpatialItemType.Camera, SpatialItemType.Inaccessible};
        public GetRecordsRequestProcessor(HttpContext context, Version version, String postBodyString)
            : base(context, version, postBodyString)
        {
           
        }

        public async override Task HandleRequest()
        {
            var requestParameters = new GetRecordsRequestParameters(Context, PostBodyString);
            
            if (requestParameters.ResultType == "validate")
            {
                await OutputAcknowledgement(requestParameters);
            }
            else
            {
                
                var inputString = requestParameters.CatalogQuery;
                string appendedSQLFilter;
                // A query with a dot whose last part parses as a number, such as "Roads.12", is
                // read as name plus id; anything else becomes a plain search over Id, Name and
                // alias.
                if (!string.IsNullOrEmpty(inputString) && inputString.Contains('.'))
                {
                    int index = inputString.LastIndexOf('.');
                    string left = inputString.Substring(0, index);
                    string right = inputString.Substring(index + 1);
                    long id;
                    if (long.TryParse(right, out id))
                    {
                        // The name is also matched with spaces removed, and if it then starts with
                        // neither a letter nor an underscore it gets an underscore prefix: "3D
                        // Roads" becomes "_3DRoads".
                        string spatialName = left.Replace(" ", "");
                        if (!System.Text.RegularExpressions.Regex.IsMatch(spatialName, @"^[A-Za-z_]"))
                        {
                            spatialName = "_" + spatialName;
                        }
                        // Both name forms are made filter-safe only after the underscore check,
                        // which needs the raw characters.
                        left = ToFilterValue(left);
                        spatialName = ToFilterValue(spatialName);
                        // For "Roads.12" this matches an Id of exactly 12, or an Id containing 12,
                        // in either case together with a Name containing "Roads" or its spaceless
                        // form.
                        appendedSQLFilter = $"(Id = {right} AND (Name like '%{left}%' OR Name like '%{spatialName}%')) OR (Id like '%{right}%' AND (Name like '%{left}%' OR Name like '%{spatialName}%'))";
                    }
                    else
                    {
                        string query = ToFilterValue(requestParameters.CatalogQuery);
                        appendedSQLFilter = $"Id like %{query}% or Name like %{query}% or alias like %{query}%";
                    }
                }
                else
                {
                    // A null or empty query becomes an empty pattern here, so the search is Id
                    // like %% and so on.
                    string query = ToFilterValue(requestParameters.CatalogQuery);
                    appendedSQLFilter = $"Id like %{query}% or Name like %{query}% or alias like %{query}%";
                }

                if (requestParameters.RequestedTypes != null && requestParameters.RequestedTypes.Trim() != "")
                {
                    // Only type names of letters, digits and underscores are kept, so
                    // "Raster|Vector" gives (Type = Raster OR Type = Vector) AND (the search
                    // above).
                    var types = requestParameters.RequestedTypes.Split(new char[] {'|'}, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim()).Where(x => Regex.IsMatch(x, "^[A-Za-z0-9_]+$"));
                    var typeFilter = string.Join(" OR ", types.Select(x => "Type = " + x));
                    appendedSQLFilter = "(" + typeFilter + ") AND (" + appendedSQLFilter + ")";
                }

                if (requestParameters.RequestedTag != null && requestParameters.RequestedTag.Trim() != "")
                {
                    // The tag is trimmed and made filter-safe, then combined with the search by
                    // AND.
                    appendedSQLFilter = "(Tags = " +  ToFilterValue(requestParameters.RequestedTag.Trim())  + ") AND (" + appendedSQLFilter + ")";
                }
                
                var currentSite = SFSSettings.Instance.GetCurrentServerSite(Context);
                var spatialItems = CatalogAPI.Instance.GetLayers(currentSite.CatalogItem, null, appendedSQLFilter, null, 0L, 0L, Streamer.FieldsTranslate, null, null, true, null, null, null, "", false);
                // RemoveAll changes the list returned by GetLayers in place.
                spatialItems.RemoveAll(x => m_IgnoreSpatialTypes.Contains(x.Type));

                // categoryIds is always read from the query string, even for POST; entries that
                // are not all digits are dropped, so an absent parameter gives an empty list and
                // no category filtering.
                var RequestedCategories = Context.Request.Query["categoryIds"].ToString().Split(',')
                    .Where(x => Regex.IsMatch(x.Trim(), "^[0-9]+$"))
                    .Select(y => long.Parse(y, CultureInfo.InvariantCulture))
                    .ToList();
            
                if (RequestedCategories != null && RequestedCategories.Count > 0)
                {
                    // Items without a category count as category 0, so requesting id 0 selects
                    // them.
                    spatialItems = spatialItems.Where(x => RequestedCategories.Contains((x.CategoryItem == null) ? 0 : x.CategoryItem.Id)).ToList();
                }

                // Authorization runs last, so the match count in the XML response covers only
                // items the caller may read.
                spatialItems = AuthenticateRequest(spatialItems);

                switch (requestParameters.OutputFormat)
                {
                    case GetRecordsOutputFormat.ApplicationXml:
                        // The XML form gets an empty custom-field list, so GetRecords records
                        // carry no custom fields.
                        await OutputApplicationXml(spatialItems.ToArray(), new List<CustomField>(), requestParameters);
                        break;
                    case GetRecordsOutputFormat.ApplicationCatalogData:
                        await OutputApplicationData(spatialItems.ToArray());
                        break;
                    default:
                        throw new Exception("not handle this type of request: OutputFormat=" + requestParameters.OutputFormat.ToString());
                }
            }
        }

        /// <summary>
        /// The catalog filter is split at " and " and " or " and at brackets, even inside quotes, so
        /// a client's text is kept to one value: spaces, brackets, quotes and operators become %.
        /// </summary>
        private static string ToFilterValue(string value)
        {
            // Example: "new (roads)" becomes "new%roads%", and null becomes an empty string.
            return Regex.Replace(value ?? string.Empty, @"[\s()'""=<>*!]+", "%");
        }

        /// <summary>
        /// A null list gives an empty result; otherwise the items are filtered through read
        /// authorization.
        /// </summary>
        private List<SpatialItem> AuthenticateRequest(List<SpatialItem> inputItems)
        {
            var result = new List<SpatialItem>();
            if (inputItems == null)
            {
                return result;
            }
            var authorizedLayers = SFSSettings.Instance.AuthorizeLayersAccess(LayerAccessType.Read, inputItems, Context, true);
            result = authorizedLayers;
            return result;
        }

        private async Task OutputAcknowledgement(GetRecordsRequestParameters requestParameters)
        {
            GetRecordsAcknowledgement acknowledgment = new GetRecordsAcknowledgement();
            // The acknowledgement carries the request's root element taken from the post body.
            acknowledgment.EchoedRequest.Data = requestParameters.PostBody;

            var xmlSerializer = new XmlSerializer(typeof(GetRecordsAcknowledgement));
            Context.Response.ContentType = "application/xml";
            string strXmlString = "";
            using (StringWriter textWriter = new StringWriter())
            {
                xmlSerializer.Serialize(textWriter, acknowledgment);
                strXmlString = textWriter.ToString();
                
            }
            await Context.Response.WriteAsync(strXmlString);          
        }

        private async Task OutputApplicationXml(SpatialItem[] spatialItems, IList<CustomField> customFields, GetRecordsRequestParameters requestParameters)
        {
            GetRecordsResponse response = new GetRecordsResponse();
            response.SearchResults.searchQuery = requestParameters.CatalogQuery;
            response.SearchResults.numberOfRecordsMatched = spatialItems.Length;
            response.SearchResults.numberOfRecordsReturned = 0;
            // nextRecord starts as a 0-based index, so StartPosition 1 means index 0.
            response.SearchResults.nextRecord = requestParameters.StartPosition - 1;
            Action<SpatialItem> addRecord = item => { };

            // The element set is matched case-insensitively; any value other than summary, full or
            // brief leaves addRecord as a no-op, so records are counted as returned but none are
            // written.
            switch (requestParameters.ElementSetName.ToLowerInvariant())
            {
                case "summary":
                    addRecord = item =>
                                    {
                                        var result = new SummaryRecordDTO(item, customFields, requestParameters.ElementNames);
                                        response.SearchResults.SummaryRecords.Add(result);
                                    };
                    break;
                case "full":
                    addRecord = item =>
                                    {
                                        var result = new FullRecordDTO(item, customFields, requestParameters.ElementNames);
                                        response.SearchResults.Records.Add(result);
                                    };
                    break;
                case "brief":
                    addRecord = item =>
                                    {
                                        var result = new BriefRecordDTO(item, customFields, requestParameters.ElementNames);
                                        response.SearchResults.BriefRecords.Add(result);
                                    };
                    break;
            }


            // For resultType "hits" no records are added and only the match count is reported.
            if (requestParameters.ResultType != "hits")
            {
                // Example: with 25 matches, StartPosition 11 and MaxRecords 10, the limit is
                // min(25, 20) = 20, so indices 10 to 19 are added, 10 records are returned and
                // nextRecord ends at 20.
                while (response.SearchResults.nextRecord < Math.Min(spatialItems.Length, requestParameters.MaxRecords + requestParameters.StartPosition - 1))
                {
                    addRecord(spatialItems[response.SearchResults.nextRecord]);

                    response.SearchResults.numberOfRecordsReturned++;
                    response.SearchResults.nextRecord++;
                }
            }
            // Converts the 0-based index back to a 1-based position: 20 becomes 21, the first
            // record of the next page.
            response.SearchResults.nextRecord++;
            // When every match was returned, including the case of zero matches, nextRecord 0
            // signals that no further page exists.
            if (response.SearchResults.numberOfRecordsReturned == response.SearchResults.numberOfRecordsMatched)
            {
                response.SearchResults.nextRecord = 0;
            }
            Context.Response.ContentType = "application/xml";

            // The whole response is serialized to a string before anything is written to the
            // client.
            var s = new XmlSerializer(typeof(GetRecordsResponse), new[] { typeof(GetRecordsResponse) });
            string strXmlResponse = "";
            using (StringWriter textWriter = new StringWriter())
            {
                s.Serialize(textWriter, response);
                strXmlResponse = textWriter.ToString();


            }


            await Context.Response.WriteAsync(strXmlResponse);
        }


    }
}
