using System.Web.Http.Filters;
using Abp.Logging;

namespace UiPath.WebApi.Filters
{
    public partial class UiApiExceptionFilterAttribute
    {
        /// <summary>
        /// Logs the exception of an OData or API controller's action and answers with the error
        /// result its type maps to.
        /// </summary>
        private void HandleExceptionFromOData(HttpActionExecutedContext context)
        {
            LogHelper.LogException(Logger, context.Exception);
            context.Response = GetResponseMessageByException(context);
        }
    }
}
