/*
 * Receives GET requests under "oauth/redirect", including any trailing path, and hands each one to
 * a new OIDCRedirect processor. The processor gets the injected configuration, data protection
 * provider and cookie authentication options, which the controller stores unchanged.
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
    [Route("oauth/redirect")]
    [ApiController]
    public class OIDCRedirectController : ControllerBase
    {
        IConfiguration _appConfig;
        IDataProtectionProvider _dataProtectionProvider;
        IOptionsMonitor<CookieAuthenticationOptions> _optionsMonitor;

        public OIDCRedirectController(IConfiguration configuration, IDataProtectionProvider dataProtectionProvider, IOptionsMonitor<CookieAuthenticationOptions> optionsMonitor)
        {
            _appConfig = (ConfigurationManager)configuration;
            _dataProtectionProvider = dataProtectionProvider;
            _optionsMonitor = optionsMonitor;
        }

        [HttpGet()]
        [Route("{*all}")]
        public async Task Get()
        {
            // A new processor is created for each request, so no state carries over between
            // redirects.
            var crp = new OIDCRedirect(_appConfig, _dataProtectionProvider, _optionsMonitor);
            await crp.ProcessRequest(HttpContext);
        }
    }
}
