/*
 * Marker attribute with no data or logic, so any effect comes only from code that checks whether
 * it is applied.
 */
using System;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Abp.Dependency;
using Abp.WebApi.Authorization;
using UiPath.Core;
using UiPath.Core.Resources;
using UiPath.Core.Services.Users;

namespace UiPath.WebApi.Attributes
{
	public class DisableOrganizationUnitValidationAttribute : Attribute
	{
		public DisableOrganizationUnitValidationAttribute() { }
	}
}
