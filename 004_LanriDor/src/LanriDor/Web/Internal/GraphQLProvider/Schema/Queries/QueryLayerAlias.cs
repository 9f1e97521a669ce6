/*
 * Resolves a layer alias by name for the site serving the request. The caller is checked for
 * viewer rights, and the current server site is taken from the HTTP context. The catalog is then
 * queried with that site's id and the alias name, and the result is mapped to a DTO.
 */
using System.Threading.Tasks;
using HotChocolate.Authorization;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using LanriDor.Settings;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Queries
{
    public class QueryLayerAlias
    {
        private readonly MapperServices _mapperServices;
        private readonly QuerySettings _querySettings;

        public QueryLayerAlias(MapperServices mapperServices, QuerySettings querySettings)
        {
            _mapperServices = mapperServices;
            _querySettings = querySettings;
        }

        /// <summary>
        /// GetLayerAliasAsync
        /// </summary>
        internal async Task<LayerAliasDto> GetLayerAliasAsync(RecordLayerAliasName rcd)
        {
            //-- public-read  authorize
            AuthServices.ValidateAndAuthorize(rcd.httpContext, Catalog.Model.UserPermissionType.Viewer, true);

            // The site comes from the request context, so the lookup is tied to the site the
            // caller reached.
            ServerSite currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);
            Catalog.Model.LayerAlias layerAlias = await Catalog.API.ApiLayerAlias.GetLayerAliasByNameAsync(currentSite.CatalogItem.Id, rcd.layerAliasName);
            
            var res = _mapperServices.MapLayerAliasToAliasDto(layerAlias);
            return res;
        }
    }
}
