/*
 * Base for application services: it holds property-injected tenant and user managers and a typed
 * logger, reads the current user and tenant from the session, and turns identity results into
 * exceptions.
 */
using System;
using System.Linq;
using Abp.Application.Services;
using Abp.IdentityFramework;
using Abp.Runtime.Session;
using System.Threading.Tasks;
using UiPath.Core.Model.MultiTenancy;
using UiPath.Core.Model.Users;
using UiPath.Core.Services.MultiTenancy;
using UiPath.Core.Services.Users;
using UiPath.Core.Exceptions;
using UiPath.Core.Logging;

namespace UiPath
{
	public abstract class UiPathAppServiceBase : ApplicationService
	{
        public TenantManager TenantManager { get; set; }
        public UserManager UserManager { get; set; }

        public new IUiPathLogger Logger
        {
            // Yields null when the injected logger is not an IUiPathLogger.
            protected get => base.Logger as IUiPathLogger;
            set => base.Logger = value;
        }

        protected UiPathAppServiceBase()
		{
			LocalizationSourceName = "UiPath";
		}

		protected virtual async Task<UiUser> GetCurrentUserAsync()
		{
			var user = await UserManager.FindByIdAsync(AbpSession.GetUserId());
			// A session user id with no stored user is treated as an error.
			if (user == null)
			{
				throw new ApplicationException("There is no current user!");
			}

			return user;
		}

		protected virtual async Task<UiTenant> GetCurrentTenantAsync()
		{
			return await TenantManager.GetByIdAsync(AbpSession.GetTenantId());
		}

		protected virtual void CheckErrors(Microsoft.AspNet.Identity.IdentityResult identityResult)
		{
			// An incorrect-password error surfaces as a bad request before the generic identity
			// check runs.
			if(identityResult.Errors.Contains(UiPath.Application.Resources.Messages.IncorrectPassword))
			{
				throw new BadRequestException(L(UiPath.Application.Resources.Messages.IncorrectPassword), null);
			}

			identityResult.CheckErrors(LocalizationManager);
		}

		protected static string L(string name, params object[] args)
		{
			// Formats name itself with args; no localization lookup happens here.
			return String.Format(name, args);
		}
	}
}
