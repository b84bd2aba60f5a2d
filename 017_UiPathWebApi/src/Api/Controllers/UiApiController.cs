/*
 * Base API controller that sets the shared localization source used by L() lookups in derived
 * controllers.
 */
using System.Net.Http;
using System.Web;
using System.Web.Http;
using Abp.WebApi.Controllers;

namespace UiPath.WebApi.Api.Controllers
{
   public class UiApiController : AbpApiController
    {
        public UiApiController()
        {
            LocalizationSourceName = "UiPath";
        }
    }
}
