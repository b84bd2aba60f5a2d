using System;
using System.Linq;
using System.Web;
using Abp.Domain.Uow;
using Abp.Runtime.Session;

namespace UiPath.Core.Extensions
{
    /// <summary>
    /// The current organization unit: on the session it is the one the request chose (the web API's
    /// organization unit filter stores it in the request items); on a unit of work it is the value of
    /// the "MustHaveOrganizationUnit" filter.
    /// </summary>
    public static class OrganizationUnitExtensions
    {
        public const string FilterName = "MustHaveOrganizationUnit";
        public const string ParameterName = "organizationUnitId";
        public const string RequestItemKey = "organizationUnitId";

        public static long? GetOrganizationUnitId(this IAbpSession session) => RequestOrganizationUnitId;

        private static long? RequestOrganizationUnitId => HttpContext.Current?.Items[RequestItemKey] as long?;

        /// <summary>
        /// Null when the filter is off; a unit of work begun without a value (one of its own, or
        /// the work after the action's, as an export) has the request's unit.
        /// </summary>
        public static long? GetOrganizationUnitId(this IActiveUnitOfWork unitOfWork)
        {
            var filter = unitOfWork.Filters.FirstOrDefault(f => f.FilterName == FilterName);
            if (filter == null || !filter.IsEnabled)
            {
                return null;
            }

            if (!filter.FilterParameters.TryGetValue(ParameterName, out var value))
            {
                return RequestOrganizationUnitId;
            }

            return value == null ? (long?)null : Convert.ToInt64(value);
        }

        /// <summary>
        /// Scopes the unit of work to the unit until the result is disposed; null turns the filter
        /// off, so every unit's rows are visible.
        /// </summary>
        public static IDisposable SetOrganizationUnitId(this IActiveUnitOfWork unitOfWork, long? organizationUnitId = null)
        {
            if (!organizationUnitId.HasValue)
            {
                return unitOfWork.DisableFilter(FilterName);
            }

            var enable = unitOfWork.EnableFilter(FilterName);
            var parameter = unitOfWork.SetFilterParameter(FilterName, ParameterName, organizationUnitId.Value);
            return new DisposeAction(() =>
            {
                parameter.Dispose();
                enable.Dispose();
            });
        }

        private class DisposeAction : IDisposable
        {
            private Action _action;

            public DisposeAction(Action action) => _action = action;

            public void Dispose()
            {
                _action?.Invoke();
                _action = null;
            }
        }
    }
}
