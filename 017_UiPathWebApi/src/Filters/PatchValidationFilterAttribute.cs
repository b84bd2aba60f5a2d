/*
 * Action filter for PATCH requests that rejects a body whose Id differs from the key in the OData
 * route. It takes the first IDelta among the action arguments and reads its Id. A set, non-default
 * Id that does not equal the route key makes it return a 400 JSON error instead of running the
 * action. The base filter runs in every case.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Abp.WebApi.Controllers.Dynamic.Selectors;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UiPath.Core.Exceptions;
using UiPath.WebApi.Properties;
using UiPath.WebApi.Results;

namespace UiPath.WebApi.Filters
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = false, AllowMultiple = true)]
    public class PatchValidationFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            if (actionContext.Request.Method.ToHttpVerb() == Abp.Web.HttpVerb.Patch)
            {
                var arguments = actionContext.ActionArguments;
                object routeId;
                // Only actions bound with an OData key argument are checked; others pass straight
                // through.
                if (arguments.TryGetValue(ODataRouteConstants.Key, out routeId))
                {
                    IDelta delta = null;
                    foreach (var a in arguments)
                    {
                        delta = a.Value as IDelta;
                        if (delta != null)
                        {
                            break;
                        }
                    }
                    object entityId;
                    // Equals on boxed values compares type as well as value, so a long key 5
                    // matches only a long Id 5. A default Id such as 0 is accepted whatever the
                    // key is.
                    if (delta != null && delta.TryGetPropertyValue("Id", out entityId)
                        && entityId != null && !entityId.Equals(routeId)
                        && !IsDefaultValue(entityId))
                    {
                        SetResponseToBadRequest(actionContext);
                    }
                }

            }
            base.OnActionExecuting(actionContext);
        }

        /// <summary>
        /// Value types equal to their default, e.g. 0 or Guid.Empty, count as default; reference
        /// types such as strings never do.
        /// </summary>
        private static bool IsDefaultValue(object value)
        {
            var type = value.GetType();
            return type.IsValueType && value.Equals(Activator.CreateInstance(type));
        }

        /// <summary>
        /// Setting Response makes Web API skip the action and return this response, with property
        /// names serialized in camel case.
        /// </summary>
        private static void SetResponseToBadRequest(HttpActionContext actionContext)
        {
            actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.BadRequest,
                new ErrorResult(
                    string.Format(Resources.ParameterInvalid, "Id"),
                    ErrorCode.ParameterInvalid), new JsonMediaTypeFormatter { SerializerSettings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() } });
        }
    }
}
