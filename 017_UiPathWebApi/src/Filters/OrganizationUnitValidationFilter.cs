/*
 * Authorization filter that resolves the organization unit a request acts in and stores it in
 * HttpContext.Items under "organizationUnitId". For a signed-in user, the id comes from the
 * X-UIPATH-OrganizationUnitId header or else the organizationUnitId request parameter, but only
 * while the feature is enabled in configuration. It is checked against the user's units; otherwise
 * the user's only unit is used. The UserManager is resolved from the IoC container on each call
 * and released in finally, even when a check throws.
 */
using Abp.Dependency;
using Abp.Runtime.Session;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using UiPath.Core;
using UiPath.Core.Exceptions;
using UiPath.Core.Model.Users;
using UiPath.WebApi.Api.Controllers;
using UiPath.WebApi.Attributes;
using UiPath.WebApi.OData.Controllers;
using Microsoft.AspNet.Identity;
using UiPath.Core.Services.Users;
using UiPath.WebApi.Properties;
using UiPath.Core.Resources;

namespace UiPath.WebApi.Filters
{
    public class OrganizationUnitValidationFilter : AuthorizationFilterAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            var userManager = IocManager.Instance.Resolve<UserManager>();
            IAbpSession abpSession = null;
            try
            {
                // The opt-out attribute on either the action or the controller class skips every
                // check and stores nothing.
                if (actionContext.Request.GetActionDescriptor().GetCustomAttributes<DisableOrganizationUnitValidationAttribute>().Any() ||
                    actionContext.ControllerContext.Controller.GetType().GetCustomAttributes(typeof(DisableOrganizationUnitValidationAttribute), false).Any())
                {
                    return;
                }

                // The session comes only from the two known controller base types; other
                // controllers leave it null and are treated like anonymous requests.
                var odataController = actionContext.ControllerContext.Controller as BaseODataController;
                if (odataController != null)
                {
                    abpSession = odataController.AbpSession;
                }
                else
                {
                    var apiController = actionContext.ControllerContext.Controller as UiApiController;
                    if (apiController != null)
                    {
                        abpSession = apiController.AbpSession;
                    }
                }

                // some routes such as /odata/$metadata do not require authentication
                if (abpSession?.UserId != null)
                {
                    // The header wins over the parameter, and an unparseable value counts as
                    // missing. When the feature is disabled, any supplied id is ignored and the
                    // fallback below decides.
                    long? organizationUnitId = ConfigurationReader.IsOrganizationUnitEnabled ? (ReadOrganizationUnitIdFromRequestHeaders() ?? ReadOrganizationUnitIdFromRequestParameters()) : null;
                    var organizationUnitIdsForUser = userManager.GetOrganizationUnitsForUser(abpSession.UserId.Value).ToList();

                    if (organizationUnitId != null)
                    {
                        // A supplied id must be one of the user's units, otherwise the request
                        // fails with InvalidOrganizationUnitId.
                        if (!organizationUnitIdsForUser.Contains(organizationUnitId.Value))
                        {
                            throw new BadRequestException(ErrorCode.InvalidOrganizationUnitId, Resources.InvalidOrganizationUnit);
                        }
                    }
                    else
                    {
                        // Exactly one unit is used implicitly. With zero or several units, the id
                        // stays null unless one of the checks below throws.
                        if (organizationUnitIdsForUser.Count == 1)
                        {
                            organizationUnitId = organizationUnitIdsForUser.First();
                        }
                        else
                        {
                            // A session user id with no matching user record is rejected as
                            // unauthorized before the required-unit check.
                            if (userManager.FindById(abpSession.UserId.Value) == null)
                            {
                                throw new AuthorizationException(ErrorMessages.Auth_NotAuthorized) { Code = (int)ErrorCode.AuthorizationFailure };
                            }
                            else if (actionContext.Request.GetActionDescriptor().GetCustomAttributes<RequireOrganizationUnitAttribute>().Any()
                                || actionContext.ControllerContext.Controller.GetType().GetCustomAttributes(typeof(RequireOrganizationUnitAttribute), false).Any())
                            {
                                // Only actions or controllers marked as requiring a unit reject a
                                // missing id; others continue with a null id.
                                throw new BadRequestException(ErrorCode.MissingOrganizationUnitId, Resources.RequiredOrganizationUnit);
                            }
                        }
                    }

                    // Null is stored as well when no unit could be chosen.
                    SetOrganizationUnitId(organizationUnitId);
                }
            }
            finally
            {
                IocManager.Instance.Release(userManager);
            }
        }

        /// <summary>
        /// Outside a request context nothing is stored.
        /// </summary>
        public static void SetOrganizationUnitId(long? organizationUnitId)
        {
            if (HttpContext.Current != null)
            {
                HttpContext.Current.Items["organizationUnitId"] = organizationUnitId;
            }
        }

        private static long? ReadOrganizationUnitIdFromRequestHeaders()
        {
            if (HttpContext.Current == null)
            {
                return null;
            }

            return ParseLong(HttpContext.Current.Request.Headers["X-UIPATH-OrganizationUnitId"]);
        }

        private static long? ReadOrganizationUnitIdFromRequestParameters()
        {
            if (HttpContext.Current == null)
            {
                return null;
            }

            return ParseLong(HttpContext.Current.Request.Params["organizationUnitId"]);
        }

        /// <summary>
        /// Blank, non-numeric or out-of-range text yields null, e.g. "12" gives 12 and "abc" gives
        /// null.
        /// </summary>
        private static long? ParseLong(string stringValue)
        {
            if (string.IsNullOrWhiteSpace(stringValue))
            {
                return null;
            }

            return long.TryParse(stringValue, out var organizationUnitId) ? (long?)organizationUnitId : null;
        }
    }
}
