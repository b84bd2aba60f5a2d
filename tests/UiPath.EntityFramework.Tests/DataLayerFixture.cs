/*
 * Boots TestDataModule, the data module plus a singleton test auditor provider, through
 * AbpBootstrapper on a fresh temp folder set as DataDirectory, then has the context factory create
 * and seed the database. The constructor reads the seeded default tenant, admin and organization
 * unit ids with tenant filters off. InUnitAsync runs work under the admin's session in a unit of
 * work scoped to a unit and completes it before returning. DataLayerCollection shares one fixture
 * among test classes, and RecordingAuditor keeps in memory the entries a save hands over, for
 * tests to inspect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Abp;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.Modules;
using Abp.Runtime.Session;
using Castle.MicroKernel.Registration;
using UiPath.Core.Audit;
using UiPath.Core.Audit.Interfaces;
using UiPath.Core.Extensions;
using UiPath.Core.Model.Users;
using UiPath.EntityFramework;
using UiPath.Migrations.Factory;
using Xunit;

namespace UiPath.EntityFramework.Tests
{
    /// <summary>
    /// Boots the data module through the framework as the server does, on a new SQLite database
    /// that the data layer's own initializer creates and seeds.
    /// </summary>
    public sealed class DataLayerFixture : IDisposable
    {
        public AbpBootstrapper Bootstrapper { get; }

        public DataLayerFixture()
        {
            // The "N" format gives 32 hex digits without hyphens, so every run gets its own folder
            // name.
            var directory = Path.Combine(Path.GetTempPath(), "uipath-ef-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // Set before the bootstrapper starts, so the data layer started below finds the new
            // folder as DataDirectory.
            AppDomain.CurrentDomain.SetData("DataDirectory", directory);

            Bootstrapper = AbpBootstrapper.Create<TestDataModule>(new IocManager());
            Bootstrapper.Initialize();
            new UiPathDbContextFactory().InitializeDatabase();

            // No session is active here, so tenant filters are switched off to see the seeded
            // rows; each Single throws unless exactly one match was seeded.
            using (var uow = Begin())
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.MayHaveTenant, AbpDataFilters.MustHaveTenant))
            {
                TenantId = Context.Tenants.Single(t => t.TenancyName == "Default").Id;
                AdminUserId = Context.Users.Single(u => u.TenantId == TenantId && u.UserName == "admin").Id;
                OrganizationUnitId = Context.OrganizationUnits.Single(ou => ou.TenantId == TenantId).Id;
                // Completing the unit lets its disposal finish normally.
                uow.Complete();
            }
        }

        /// <summary>
        /// The seeded default tenant, its admin and its organization unit.
        /// </summary>
        public int TenantId { get; }

        public long AdminUserId { get; }

        public long OrganizationUnitId { get; }

        public T Resolve<T>() => Bootstrapper.IocManager.Resolve<T>();

        /// <summary>
        /// Runs the work in its own completed unit of work, as the default tenant's admin working in
        /// the given unit (the default one unless told; null: none chosen), as one request of the
        /// server would.
        /// </summary>
        public async Task<T> InUnitAsync<T>(Func<Task<T>> work, bool inDefaultUnit = true)
        {
            // Disposal runs in reverse: first the unit scope, then the unit of work, then the
            // session.
            using (Session(TenantId, AdminUserId))
            using (var uow = Begin())
            using (CurrentUnitOfWork.SetOrganizationUnitId(inDefaultUnit ? OrganizationUnitId : (long?)null))
            {
                // If work throws, CompleteAsync is skipped and the unit is disposed without being
                // completed.
                var result = await work();
                await uow.CompleteAsync();
                return result;
            }
        }

        /// <summary>
        /// The caller must Complete the returned handle before disposing it.
        /// </summary>
        public IUnitOfWorkCompleteHandle Begin() => Resolve<IUnitOfWorkManager>().Begin();

        public IActiveUnitOfWork CurrentUnitOfWork => Resolve<IUnitOfWorkManager>().Current;

        /// <summary>
        /// The context of the current unit of work, so a unit must be active.
        /// </summary>
        public UiPathDbContext Context => Resolve<Abp.EntityFramework.IDbContextProvider<UiPathDbContext>>().GetDbContext();

        /// <summary>
        /// Disposing the returned handle restores the session's previous tenant and user.
        /// </summary>
        public IDisposable Session(int? tenantId, long? userId) => Resolve<IAbpSession>().Use(tenantId, userId);

        /// <summary>
        /// The cast holds because TestDataModule registers TestAuditorProvider.
        /// </summary>
        public TestAuditorProvider Auditors => (TestAuditorProvider)Resolve<IAuditorProvider>();

        public void Dispose() => Bootstrapper.Dispose();
    }

    [CollectionDefinition(Name)]
    public class DataLayerCollection : ICollectionFixture<DataLayerFixture>
    {
        public const string Name = "data layer";
    }

    [DependsOn(typeof(UiPathDataModule))]
    public class TestDataModule : AbpModule
    {
        public override void Initialize()
        {
            // A singleton, so the provider whose Current a test sets is the same one the data
            // layer resolves.
            IocManager.IocContainer.Register(Component.For<IAuditorProvider>().ImplementedBy<TestAuditorProvider>().LifestyleSingleton());
        }
    }

    public class TestAuditorProvider : IAuditorProvider
    {
        public IAuditor Current { get; set; }

        /// <summary>
        /// Each setter writes into Current's Info, so Current must be set before the data layer
        /// calls these.
        /// </summary>
        public void SetCurrentDisplayName(string displayName) => Current.Info.DisplayName = displayName;
        public void SetCurrentEntityId(long entityId) => Current.Info.EntityId = entityId;
        public void SetCurrentAuditInfo(string displayName, long entityId) { SetCurrentDisplayName(displayName); SetCurrentEntityId(entityId); }
        public void SetUserAndTenantId(UiUser user) { Current.Info.UserId = user.Id; Current.Info.TenantId = user.TenantId; }
        public void SetUserIdToNull() => Current.Info.UserId = null;
        public void SetTenantIdToNull() => Current.Info.TenantId = null;
    }

    /// <summary>
    /// Keeps what the data layer hands over on save.
    /// </summary>
    public class RecordingAuditor : IAuditor
    {
        /// <summary>
        /// Begin and Commit do nothing, so entries stay only in Entries and reach no store.
        /// </summary>
        public RecordingAuditor(AuditorInfo info, IAuditorConfiguration configuration)
        {
            Info = info;
            Configuration = configuration;
        }

        public List<AuditorEntry> Entries { get; } = new List<AuditorEntry>();
        public string Id { get; } = Guid.NewGuid().ToString();
        public AuditorInfo Info { get; }
        public IAuditorConfiguration Configuration { get; }
        public void Begin() { }
        /// <summary>
        /// Entries accumulate across saves until a test clears them.
        /// </summary>
        public void InsertEntries(IEnumerable<AuditorEntry> entries) => Entries.AddRange(entries);
        public void Commit() { }
    }
}
