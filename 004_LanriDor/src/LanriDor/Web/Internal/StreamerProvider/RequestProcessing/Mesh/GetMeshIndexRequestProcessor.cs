/*
 * Serves a mesh index block through the shared HandleMeshRequest flow, sending it as
 * application/xpl3index and reporting a missing block with code InvalidMeshIndexId.
 */
using System;

using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.Mesh
{
    public class GetMeshIndexRequestProcessor : MeshRequestProcessor
    {
        public GetMeshIndexRequestProcessor(HttpContext context, Version version, string postBodyString) : base(context, version, postBodyString) { }
        public override async System.Threading.Tasks.Task HandleRequest()
        {
            await HandleMeshRequest("InvalidMeshIndexId", "application/xpl3index");
        }
    }
}
