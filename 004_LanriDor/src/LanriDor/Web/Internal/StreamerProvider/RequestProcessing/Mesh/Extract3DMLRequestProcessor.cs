/*
 * Handles a 3DML extraction request. It takes the first layer from the parsed mesh parameters,
 * records a session check-in and opens a 3DML folder adapter on that layer. It then passes the raw
 * "command" and "param" query values to the adapter. The returned bytes go out as
 * application/octet-stream and are counted in the layer statistics.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using LanriDor.SFSDataAdapters;
using LanriDor.Settings;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.Mesh
{

    public class Extract3DMLRequestProcessor : MeshRequestProcessor
    {
        public Extract3DMLRequestProcessor(HttpContext context, Version version, string postBodyString) : base(context, version, postBodyString) { }

        public override async Task HandleRequest()
        {
            var requestParams = new MeshRequestParameters(Context, PostBodyString);
            AuthorizedLayers = requestParams.Layers;
            // First throws InvalidOperationException when no layer was authorized; any layers
            // after the first are ignored.
            Layer layer = requestParams.Layers.First(); // we need only one layer to write to the response

            ConcurrentUsersManager.SessionCheckin(Context, layer.CatalogItem);

            var request = Context.Request.Query["command"];
            var parameter = Context.Request.Query["param"];
            
            using (var adapter = layer.DataSource.GetAdapterInstance<SFSDataAdapter3DMLFolder>())
            {
                adapter.OpenConnection(layer.ID, layer.Name, layer.FullPath, false);
                var data = adapter.Extract3DMLData(request, parameter);
                Context.Response.ContentType = "application/octet-stream";
                UpdateStatistics(layer, data.Length);
                await Context.Response.Body.WriteAsync(data, 0, data.Length);
            }
        }
    }
}
