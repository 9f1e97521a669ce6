/*
 * Answers GET requests under the controller route, but only acts when the path contains
 * "/getorganizationdetails", in any letter case. That case goes to
 * PMAutomation.GetOrganizationDetails. Any other path returns without writing anything.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using LanriDor.Settings;
using LanriDor.Web.Internal.PMAutomationProvider;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using LanriDor.Web.SGCustomMiddlewares;

namespace LanriDor.Web.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class PMAutomationController : ControllerBase
    {
        IConfiguration _appConfig;

        public PMAutomationController(IConfiguration configuration)
        {
            _appConfig = (ConfigurationManager)configuration;
        }

        [HttpGet()]
        [Route("{*all}")]
        public async Task Get()
        {
            // A null path value makes the test false through the null-conditional and "?? false",
            // so such requests get no handler.
            if (HttpContext.Request.Path.Value?.ToLower().Contains("/getorganizationdetails") ?? false)
            {
                await PMAutomation.GetOrganizationDetails(HttpContext);
                return;
            }
        }
    }
}
