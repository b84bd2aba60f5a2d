using System.Data.Entity;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFramework;
using EntityFramework.DynamicFilters;
using UiPath.Core.Extensions;

namespace UiPath.EntityFramework
{
    /// <summary>
    /// The unit of work of the server. The framework's unit of work switches every registered
    /// filter on a new context as its own options say; the organization unit filter, on by
    /// default, would then scope a context with no signed-in user to unit 0. Here, with no
    /// signed-in user and no unit chosen for the unit of work, the filter stays off as the
    /// context's Initialize set it, so background work sees every unit's rows.
    /// </summary>
    public class UiUnitOfWork : EfUnitOfWork
    {
        public UiUnitOfWork(
            IIocResolver iocResolver,
            IConnectionStringResolver connectionStringResolver,
            IDbContextResolver dbContextResolver,
            IUnitOfWorkDefaultOptions defaultOptions)
            : base(iocResolver, connectionStringResolver, dbContextResolver, defaultOptions)
        {
        }

        protected override void ApplyCurrentFilters(DbContext dbContext)
        {
            base.ApplyCurrentFilters(dbContext);

            if (dbContext is AbpDbContext abpDbContext && abpDbContext.AbpSession?.UserId == null && this.GetOrganizationUnitId() == null)
            {
                dbContext.DisableFilter(OrganizationUnitExtensions.FilterName);
            }
        }
    }
}
