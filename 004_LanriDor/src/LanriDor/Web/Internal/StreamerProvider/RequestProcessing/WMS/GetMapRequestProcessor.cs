using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using LanriDor.SFSDataAdapters;
using LanriDor.Settings;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WMS
{
    /// <summary>
    /// Renders the map of the requested box at the requested size, in the requested format,
    /// through the data provider of the first requested layer (the files-based rasters through
    /// the tile engine's WMS proxy), as GetTile does for a tile.
    /// </summary>
    public class GetMapRequestProcessor : WMSRequestProcessor
    {
        public GetMapRequestProcessor(HttpContext context, Version version, string postBodyString)
            : base(context, version, postBodyString)
        {
        }

        public override async Task HandleRequest()
        {
            GetMapRequestParameters parameters = new GetMapRequestParameters(Context, Version, PostBodyString);
            AuthorizedLayers = parameters.Layers;
            DemandPermission(parameters.Layers);
            string format = ParseRequestFormat(Context.Request.Query["format"]);
            if (parameters.Layers.Count == 0)
            {
                throw new LayerNotDefinedException(Context.Request.Query["layers"]);
            }

            Layer layer = parameters.Layers[0];
            ConcurrentUsersManager.SessionCheckin(Context, layer.CatalogItem);
            using (IWMSDataProvider dataAdapter = layer.DataSource.GetAdapterInstance<IWMSDataProvider>())
            {
                byte[] data = dataAdapter.GetData(parameters.Layers.ConvertAll(l => l.FullPath), parameters.BoundingBox, new List<LayerBlock> { parameters.BoundingBox },
                    format, parameters.Width, parameters.Height, parameters.Transparent, parameters.BackgroundColor, Context.Request.QueryString.Value, out string contentType, Context.Request.GetDisplayUrl());
                Context.Response.ContentType = contentType ?? format;
                UpdateStatistics(layer, data.Length);
                await Context.Response.Body.WriteAsync(data, 0, data.Length);
            }
        }
    }
}
