using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web;
using Microsoft.AspNet.OData;
using System.Web.Http.Filters;
using Abp.Authorization;
using Abp.Domain.Entities;
using Abp.Runtime.Validation;
using Abp.UI;
using UiPath.Core.Exceptions;
using UiPath.Core.Extensions;
using UiPath.Core.Logging;
using UiPath.WebApi.Attributes;
using UiPath.WebApi.Properties;
using UiPath.WebApi.Results;
using Abp.WebApi.ExceptionHandling;
using Abp.WebApi.Configuration;
using UiPath.WebApi.Helpers;
using UiPath.WebApi.Api.Controllers;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;

namespace UiPath.WebApi.Filters
{
    public partial class UiApiExceptionFilterAttribute : AbpApiExceptionFilterAttribute
    {
        public UiApiExceptionFilterAttribute(IAbpWebApiConfiguration configuration) : base(configuration)
        {
        }

        public override void OnException(HttpActionExecutedContext context)
        {
            if (context?.ActionContext?.ControllerContext?.Controller is ODataController ||
                context?.ActionContext?.ControllerContext?.Controller is UiApiController)
            {
                HandleExceptionFromOData(context);
            }
        }

        private HttpResponseMessage GetResponseMessageByException(HttpActionExecutedContext context)
        {
            var exception = context.Exception;

            //also check attributes
            var errorHandlingAttributeResponse = GetResponseForErrorHandlingAttribute(context);
            if (errorHandlingAttributeResponse != null)
            {
                return errorHandlingAttributeResponse;
            }

            switch (exception)
            {
                case AbpAuthorizationException ex:
                    return BuildHttpMessage(context,
                        AbpSession.UserId.HasValue
                            ? HttpStatusCode.Forbidden
                            : HttpStatusCode.Unauthorized,
                        ex);

                case BusinessConflictException ex:
                    return BuildHttpMessage(context, HttpStatusCode.Conflict, ex, ex.Message, ex.ResourceIds);

                case BadRequestException ex:
                    return BuildHttpMessage(context, HttpStatusCode.BadRequest, ex);

                case NotFoundException ex:
                    return BuildHttpMessage(context, HttpStatusCode.NotFound, ex);

                case EntityNotFoundException ex:
                    return BuildHttpMessage(context, HttpStatusCode.NotFound, ex);

                case BusinessFaultException ex:
                    return BuildHttpMessage(context, HttpStatusCode.BadRequest, ex);

                case ValidationException ex:
                    return BuildHttpMessage(context, HttpStatusCode.BadRequest, ex, ex.ValidationResult.ErrorMessage);

                case AbpValidationException ex:
                    // this is the outside format
                    string message = null;
                    if (ex.ValidationErrors != null && ex.ValidationErrors.Count > 0)
                    {
                        message = string.Join("; ", ex.ValidationErrors.Select(e => e.ErrorMessage));
                    }

                    return BuildHttpMessage(context, HttpStatusCode.BadRequest, ex, message);

                case AuthorizationException ex:
                    // return 401 so it fires off error messages
                    if (ex.Code == 1400)
                    {
                        return BuildHttpMessage(context, HttpStatusCode.Unauthorized, ex, ex.Message);
                    }
                    return BuildHttpMessage(context, HttpStatusCode.Forbidden, ex, ex.Message);

                case UserFriendlyException ex:
                    return BuildHttpMessage(context, HttpStatusCode.InternalServerError, ex, ex.Message);
            }

            // default, this is the inside format
            return BuildHttpMessage(context, HttpStatusCode.InternalServerError, exception.GetBaseException());
        }

        private static HttpResponseMessage GetResponseForErrorHandlingAttribute(HttpActionExecutedContext context)
        {
            HttpStatusCode? statusCode = null;

            var errorHandlingAttributes = context
                .Request
                .GetActionDescriptor()
                .GetCustomAttributes<ExceptionHandlingAttribute>();

            var exceptionAssignableType = typeof(Exception);
            var currentExceptionType = context.Exception.GetType();

            foreach (var errorHandlingAttribute in errorHandlingAttributes.EmptyIfNull())
            {
                if (errorHandlingAttribute.ExceptionType.IsAssignableFrom(currentExceptionType) &&
                    exceptionAssignableType.IsAssignableFrom(errorHandlingAttribute.ExceptionType))
                {
                    statusCode = errorHandlingAttribute.StatusCode;
                    exceptionAssignableType = errorHandlingAttribute.ExceptionType;
                }
            }

            return statusCode == null
                ? null
                : BuildHttpMessage(context, statusCode.Value, context.Exception);
        }

        private static HttpResponseMessage BuildHttpMessage(HttpActionExecutedContext context,
                                                            HttpStatusCode errorCode,
                                                            Exception exception,
                                                            string content = null,
                                                            IEnumerable<long> resourceIds = null)
        {
            content = content ?? ((IsDebugMode() || exception is UserFriendlyException)
                                      ? exception.Message
                                      : Resources.GenericErrorMessage);

            ErrorCode code = (context.Exception as BusinessFaultException)?.Code ?? ErrorCode.NotSpecified;

            return context.Request.CreateResponse(errorCode,
                                                  new ErrorResult(content, code, resourceIds),
                                                  new JsonMediaTypeFormatter
                                                  {
                                                      SerializerSettings = new JsonSerializerSettings
                                                      {
                                                          ContractResolver = new CamelCasePropertyNamesContractResolver()
                                                      }
                                                  });
        }

        private static bool IsDebugMode()
        {
#if DEBUG
            return true;
#else
                    return false;
#endif
        }
    }
}
