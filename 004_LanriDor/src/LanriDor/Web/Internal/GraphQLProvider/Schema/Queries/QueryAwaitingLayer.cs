/*
 * Lists a session's temporary spatial layers from the catalog API for a user with Publisher
 * permission, flattens each one into a DTO, and returns the list together with metadata from
 * QueryLayer.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Queries
{
    using LanriDor.Web.Internal.GraphQLProvider.Dtos;

    public class QueryAwaitingLayer
    {
        private readonly MapperServices _mapperServices;
        private readonly QuerySettings _querySettings;
        private readonly QueryLayer _queryLayer;

        public QueryAwaitingLayer(MapperServices mapperServices, QuerySettings querySettings, QueryLayer queryLayer)
        {
            _mapperServices = mapperServices;
            _querySettings = querySettings;
            _queryLayer = queryLayer;
        }

        internal async Task<AwaitingSpatialItemSummaryDto> GetAwaitingSpatialItemsAsync(RecordSessionId rcd)
        {
            // The permission check runs before the catalog is queried for the session's layers.
            AuthServices.ValidateAndAuthorize(rcd.httpContext, Catalog.Model.UserPermissionType.Publisher);

            // The session id is passed to the catalog API as its string form.
            var rtSpatialItems = await Catalog.API.ApiSpatialItem.GetTempLayersAsync(rcd.sussionId.ToString());

            List<AwaitingSpatialItemDto> rListSpatialItems = new List<AwaitingSpatialItemDto>();
            IxvaTo.Common.Metadata rtMetaData = new IxvaTo.Common.Metadata();

            foreach (var item in rtSpatialItems)
            {
                // DiskPath and DataSourceTypeName come from the item's data source. ScanId and
                // DataSourceName are always empty strings here.
                AwaitingSpatialItemDto spatialItem = new AwaitingSpatialItemDto()
                {
                    Id = item.Id,
                    DiskPath = item.SpatialItemObject.dataSource.ConnPath,
                    FileDescription = item.SpatialItemObject.Description,
                    FileName = item.SpatialItemObject.Name,
                    DataSourceTypeName = item.SpatialItemObject.dataSource.DataSourceType.ToString(),
                    ScanId = string.Empty,
                    DataSourceName = string.Empty
                };
                // The list keeps the order in which the API returned the items, and stays empty if
                // none came back.
                rListSpatialItems.Add(spatialItem);
            }

            // Metadata comes from the static QueryLayer.GetMetaData call.
            return new AwaitingSpatialItemSummaryDto()
            {
                AwaitingSpatialItemList = rListSpatialItems,
                Metadata = QueryLayer.GetMetaData()
            };
        }
    }
}
