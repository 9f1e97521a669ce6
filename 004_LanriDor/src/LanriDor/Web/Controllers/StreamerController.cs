using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using LanriDor.Web.Internal.StreamerProvider;
using System.Threading.Tasks;

namespace LanriDor.Web.Controllers
{
    /// <summary>
    /// The OGC services' endpoint (WFS, WMS, WMTS, CSW and the mesh service): /streamer, where the
    /// ArcGIS-style WMS paths and the WMTS tile paths are rewritten to, and its older name streamer.ashx.
    /// </summary>
    [ApiController]
    public class StreamerController : ControllerBase
    {
        IConfiguration _appConfig;

        public StreamerController(IConfiguration configuration)
        {
            _appConfig = configuration;
        }

        [HttpGet, HttpPost]
        [Route("streamer")]
        [Route("streamer.ashx")]
        public async Task ProcessRequest()
        {
            await new Streamer(_appConfig).ProcessRequest(HttpContext);
        }
    }
}
