/*
 * Serves a mesh block through the shared HandleMeshRequest flow, sending it as application/xpl3
 * and reporting a missing block with code InvalidMeshId.
 */
using System;

using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.Mesh
{
    public class GetMeshRequestProcessor : MeshRequestProcessor
    {
        public GetMeshRequestProcessor(HttpContext context, Version version, string postBodyString) : base(context, version, postBodyString) { }
        public override async System.Threading.Tasks.Task HandleRequest()
        {
            await HandleMeshRequest("InvalidMeshId", "application/xpl3");
        }
    }
}
