namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Queries
{
    using Catalog.Model;
    using Microsoft.Extensions.Configuration;
    using LanriDor.Security;
    using LanriDor.Settings;
    using LanriDor.Web.Internal.GraphQLProvider.Dtos;
    using IxvaTo.Common;

    public class QueryCategory
    {
        private readonly MapperServices _mapperServices;
        public QueryCategory(MapperServices mapperServices)
        {
            _mapperServices = mapperServices;
        }

        /// <summary>
        /// Return list of all categories available to the user for the current server site
        /// </summary>
        /// <param name="skipRecords">Optional - Will determine how much records should be skipped.</param>
        /// <param name="maxRecords">Optional - Number of records should be returned. By default -1. If -1 passed as a parameter then there are no limit for the records number.</param>
        /// <returns>list of categories</returns>
        internal async Task<List<CategoryDto>> GetCategoriesAsync(RecordPaginated rcd)
        {
            // Listing categories requires View permission only.
            AuthServices.ValidateAndAuthorize(rcd.httpContext, Catalog.Model.UserPermissionType.Viewer);
            // The site is resolved from the request, so the categories are limited to that site's
            // catalog item.
            ServerSite currentServerSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);
            // Paging is done by the catalog: skipRecords and maxRecords are passed through
            // unchanged, and a maxRecords of -1 means no limit.
            List<Category> catalogCategories = await Catalog.API.ApiCategory.GetCategoriesAsync(currentServerSite.CatalogItem, rcd.skipRecords, rcd.maxRecords).ThrowIfNullOrEmpty();
            List<CategoryDto> categories = new List<CategoryDto>();
            // Items are mapped one at a time, keeping the order the catalog returned them in.
            foreach (var item in catalogCategories)
            {
                CategoryDto category = _mapperServices.MapCategoryToDto(item);
                categories.Add(category);
            }
            return categories;
        }
    }
}
