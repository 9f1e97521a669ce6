/*
 * Serves one WMTS tile. HandleRequest parses and validates the request, checks permission, stops
 * early on a client cache hit, checks the session in, then picks a data adapter. GetTileData turns
 * the row and column into a map block, fetches the tile bytes from the adapter, and writes them
 * with a content type.
 */
using LanriDor.Settings;
using LanriDor.SFSDataAdapters;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WMTS
{
    public class GetTileRequestProcessor : WMTSRequestProcessor
    {
        public GetTileRequestProcessor(Microsoft.AspNetCore.Http.HttpContext context, Version version, string postBodyString)
            : base(context, version, postBodyString)
        {
        }

        public async override Task HandleRequest()
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            GetTileRequestParameters requestParameters = new GetTileRequestParameters(Context, PostBodyString);
            AuthorizedLayers = requestParameters.Layers;
            DemandPermission(requestParameters.Layers);
            // On a cache hit the method returns without writing any tile data.
            if (HttpCacheManager.IsClientCached(requestParameters.Layer, LayerProperties.WMS_GUID, 168))
            {
                return;
            }

            DataSource dataSourceObj = requestParameters.Layer.DataSource;
            ConcurrentUsersManager.SessionCheckin(Context, requestParameters.Layer.CatalogItem);
            // Sources backed by the files-based WMS adapter are served through a Terragate adapter
            // on "localhost" instead of their own adapter. Either way, the adapter is disposed
            // after the tile is written.
            if (dataSourceObj.DataAdapterClassName == typeof(SFSDataAdapterWMSFilesBased).AssemblyQualifiedName)
            {
                using (SFSDataAdapterTerragate dataAdapter = new SFSDataAdapterTerragate("localhost"))
                {
                    await GetTileData(stopwatch, requestParameters, dataAdapter);
                }
            }
            else
            {
                using (IWMTSDataProvider dataAdapter = dataSourceObj.GetAdapterInstance<IWMTSDataProvider>())
                {
                    await GetTileData(stopwatch, requestParameters, dataAdapter);
                }
            }
        }

        private async Task GetTileData(Stopwatch stopwatch, GetTileRequestParameters requestParameters, IWMTSDataProvider dataAdapter)
        {
            // The tile matrix indexer converts the row and column into the block's west, north,
            // east and south edges.
            LayerBlock layerBlock = requestParameters.TileMatrix[requestParameters.TileRow, requestParameters.TileCol, requestParameters.Layer];
            string requestedContentType = null;
            // The adapter may report the actual content type through the out parameter. When it
            // leaves that null, the request's format value is used instead.
            byte[] tileData = dataAdapter.GetData(requestParameters.Layer.FullPath, layerBlock,
                            requestParameters.TileMatrix.TileWidth, requestParameters.TileMatrix.TileHeight, "image/jpeg-png",
                            Context.Request.QueryString.Value, out requestedContentType);
            stopwatch.Stop();

            Context.Response.ContentType = requestedContentType ?? requestParameters.Format;
            // Statistics record the tile byte count before the body is written.
            UpdateStatistics(requestParameters.Layer, tileData.Length);

            await Context.Response.Body.WriteAsync(tileData, 0, tileData.Length);
        }
    }
}
