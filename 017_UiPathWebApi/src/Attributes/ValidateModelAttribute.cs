using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace UiPath.WebApi.Attributes
{
    /// <summary>
    /// Use this attribute to better model the rest API.
    /// See https://www.asp.net/web-api/overview/formats-and-model-binding/model-validation-in-aspnet-web-api
    ///
    /// Apply this atttibute to your action, like:
    ///
    /// [ValidateModel]
    /// public IHttpActionResult ExampleResourceUri()
    /// {
    ///
    /// }
    /// </summary>
    public class ValidateModelAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            // Invalid models are answered with 400 and the ModelState errors, and the action never
            // runs.
            if (!actionContext.ModelState.IsValid)
            {
                actionContext.Response = actionContext.Request.CreateErrorResponse(HttpStatusCode.BadRequest, actionContext.ModelState);
            }
        }
    }
}
