/*
 * Handles POST requests to the controller route by turning off client caching and passing the
 * request to a ConnectSG processor. That processor is built per request from the injected
 * configuration, data protection provider and cookie options. An optional "checkforupload" value
 * becomes a boolean flag passed along with the request.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using LanriDor.Settings;
using LanriDor.Web.Internal.AuthProvider;
using IxvaTo.Common;
using System.Threading.Tasks;

namespace LanriDor.Web.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class ConnectSGController : ControllerBase
    {
        IConfiguration _appConfig;
        IDataProtectionProvider _dataProtectionProvider;
        IOptionsMonitor<CookieAuthenticationOptions> _optionsMonitor;

        public ConnectSGController(IConfiguration configuration, IDataProtectionProvider dataProtectionProvider, IOptionsMonitor<CookieAuthenticationOptions> optionsMonitor)
        {
            _appConfig = (ConfigurationManager)configuration;
            _dataProtectionProvider = dataProtectionProvider;
            _optionsMonitor = optionsMonitor;
        }

        [HttpPost()]
        public async Task Post(string checkforupload = "0")
        {
            // These three headers tell browsers and proxies not to store or reuse the response.
            HttpContext.Response.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
            HttpContext.Response.Headers.Add("Pragma", "no-cache");
            HttpContext.Response.Headers.Add("Expires", "-1");

            bool checkUpload = false;
            // "1" is rewritten to "true", and any other value goes to bool.TryParse as given. So
            // "1", "true" and "True" set the flag, while null, "0" or unparsable text leave it
            // false.
            bool.TryParse((checkforupload ?? false.ToString()).Trim() == "1" ? "true" : checkforupload, out checkUpload);

            var crp = new ConnectSG(_appConfig, _dataProtectionProvider, _optionsMonitor);
            await crp.ProcessRequest(HttpContext, checkUpload);
        }
    }
}
