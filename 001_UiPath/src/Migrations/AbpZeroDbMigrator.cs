/*
 * Binds the ABP Zero database migrator to UiPathDbContext and this project's Configuration class.
 * The constructor passes the unit-of-work manager, the per-tenant connection string resolver and
 * the IoC resolver straight to the base class.
 */
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Abp.Zero.EntityFramework;

namespace UiPath.Migrations
{
    public class AbpZeroDbMigrator : AbpZeroDbMigrator<EntityFramework.UiPathDbContext, Configuration>
    {
        public AbpZeroDbMigrator(
            IUnitOfWorkManager unitOfWorkManager,
            IDbPerTenantConnectionStringResolver connectionStringResolver,
            IIocResolver iocResolver)
            : base(
                unitOfWorkManager, 
                connectionStringResolver,
                iocResolver)
        {
        }
    }
}
