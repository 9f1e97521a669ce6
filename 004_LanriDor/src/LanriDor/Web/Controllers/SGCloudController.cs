using Microsoft.AspNetCore.Mvc;
using LanriDor.Web.Internal.SGCloudProvider;
using System.Threading.Tasks;

namespace LanriDor.Web.Controllers
{
    /// <summary>
    /// The cloud service's calls (SGCloud) at cloud/{operation}: each operation reads its query
    /// fields (GetSitesListByEmails its JSON body) and the UserData header, and writes its JSON answer.
    /// </summary>
    [Route("cloud")]
    public class SGCloudController : ControllerBase
    {
        [AcceptVerbs("GET", "POST"), Route("GetSiteById")]
        public Task GetSiteById() => SGCloud.GetSiteById(HttpContext);

        [AcceptVerbs("GET", "POST"), Route("GetSiteByName")]
        public Task GetSiteByName() => SGCloud.GetSiteByName(HttpContext);

        [AcceptVerbs("GET", "POST"), Route("GetSitesListByEmails")]
        public Task GetSitesListByEmails() => SGCloud.GetSitesListByEmails(HttpContext);

        [AcceptVerbs("GET", "POST"), Route("GetSitesList")]
        public Task GetSitesList() => SGCloud.GetSitesList(HttpContext);

        [AcceptVerbs("GET", "POST"), Route("UpdateSite")]
        public Task UpdateSite() => SGCloud.UpdateSite(HttpContext);

        [AcceptVerbs("GET", "POST"), Route("SignUpUser")]
        public Task SignUpUser() => SGCloud.SignUpUser(HttpContext);
    }
}
