/*
 * Configures the Entity Framework 6 model behind an ABP Zero tenant, role and user context, and
 * adds the domain entity sets. It sets up join tables and composite unique indexes, and registers
 * a dynamic filter that limits IMustHaveOrganizationUnit rows to one organization unit. Initialize
 * switches that filter on or off for each context instance. ApplyAbpConcepts stamps the current
 * unit onto newly added rows before ABP's own save processing. Both SaveChanges paths go through
 * one audit helper, which collects modified entries before the database write and added entries
 * after it, then hands them all to the current auditor in one call.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure.Annotations;
using System.Data.Entity.ModelConfiguration.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Abp;
using Abp.Auditing;
using Abp.Domain.Uow;
using Abp.EntityFramework;
using Abp.Extensions;
using Abp.Notifications;
using Abp.Organizations;
using Abp.Zero.EntityFramework;
using EntityFramework.DynamicFilters;
using UiPath.Core;
using UiPath.Core.Audit;
using UiPath.Core.Audit.Interfaces;
using UiPath.Core.Extensions;
using UiPath.Core.Model;
using UiPath.Core.Model.Assets;
using UiPath.Core.Model.Audit;
using UiPath.Core.Model.Authorization.Roles;
using UiPath.Core.Model.License;
using UiPath.Core.Model.MultiTenancy;
using UiPath.Core.Model.Queues;
using UiPath.Core.Model.Users;
using UiPath.EntityFramework.Helpers;

namespace UiPath.EntityFramework
{
    /// <summary>
    /// The three generic arguments tell the ABP Zero base context which tenant, role and user
    /// entity types to map for its built-in tables.
    /// </summary>
    public class UiPathDbContext : AbpZeroDbContext<UiTenant, UiRole, UiUser>
    {
        #region entities

        public virtual IDbSet<UiRobot> Robots { get; set; }

        public virtual IDbSet<UiAsset> Assets { get; set; }

        /// <summary>
        /// Each UiAssetValue row must belong to an asset through AssetId, and may also point at a
        /// robot or a release (see the mappings below).
        /// </summary>
        public virtual IDbSet<UiAssetValue> AssetRobotValues { get; set; }

        public virtual IDbSet<UiEnvironment> Environments { get; set; }

        public virtual IDbSet<UiRelease> Releases { get; set; }

        public virtual IDbSet<UiReleaseVersion> ReleaseVersions { get; set; }

        public virtual IDbSet<UiProcessSchedule> ProcessSchedules { get; set; }

        public virtual IDbSet<UiQueueDefinition> QueueDefinitions { get; set; }

        public virtual IDbSet<UiQueueItem> QueueItems { get; set; }

        public virtual IDbSet<UiQueueItemComment> QueueItemComments { get; set; }

        public virtual IDbSet<UiQueueItemEvent> QueueItemEvents { get; set; }

        public virtual IDbSet<UiQueueProcessingRecord> QueueProcessingRecords { get; set; }

        public virtual IDbSet<UiSession> Sessions { get; set; }

        public virtual IDbSet<UiJob> Jobs { get; set; }

        public virtual IDbSet<UiLog> RobotLogs { get; set; }

        public virtual IDbSet<UiLicense> Licenses { get; set; }

        public virtual IDbSet<UiRobotLicense> RobotLicenses { get; set; }

        public virtual IDbSet<UiRobotLicenseLog> RobotLicenseLogs { get; set; }

        public virtual IDbSet<UiRobotCredential> RobotCredentials { get; set; }

        public virtual IDbSet<UiAuditLog> UiAuditLogs { get; set; }

        public virtual IDbSet<UiAuditLogEntity> UiAuditLogEntities { get; set; }

        #endregion

        /// <summary>
        /// "Default" is passed to the base as a connection string name or connection string, the
        /// same as the one-argument constructor with that value.
        /// </summary>
        public UiPathDbContext() : base("Default")
        {
        }

        public UiPathDbContext(string nameOrConnectionString) : base(nameOrConnectionString)
        {
        }

        /// <summary>
        /// Passes true for the ownership flag, so the context owns the given connection and
        /// disposes of it with itself.
        /// </summary>
        public UiPathDbContext(DbConnection connection) : base(connection, true)
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // The base configuration runs first, so the ABP Zero tables exist before the prefix
            // change and the overrides below adjust them.
            base.OnModelCreating(modelBuilder);

            // Passes no table prefix and no schema name for the ABP Zero tables.
            modelBuilder.ChangeAbpTablePrefix<UiTenant, UiRole, UiUser>(null, null);

            // Robots and environments are many-to-many through the RobotsXEnvironments table;
            // EnvironmentId is the environment side (left) and RobotId the robot side (right).
            modelBuilder.Entity<UiEnvironment>()
                .HasMany(rg => rg.Robots)
                .WithMany(r => r.Environments)
                .Map(x =>
                {
                    x.MapLeftKey("EnvironmentId");
                    x.MapRightKey("RobotId");
                    x.ToTable("RobotsXEnvironments");
                });

            // The robot Key is unique on its own, across all tenants and organization units.
            modelBuilder.Entity<UiRobot>()
                .Property(e => e.Key)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_Key") { IsUnique = true }));

            // The four IX_Name annotations on UiRobot, ordered 0 to 3, form one composite unique
            // index on Name, TenantId, DeletionTime and OrganizationUnitId. For example, robot
            // "R1" may exist in both tenant 1 and tenant 2, or twice in one tenant under different
            // organization units, but not twice with all four values equal.
            modelBuilder.Entity<UiRobot>()
                .Property(e => e.Name)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_Name", 0) { IsUnique = true }));

            modelBuilder.Entity<UiRobot>()
                .Property(e => e.TenantId)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_Name", 1) { IsUnique = true }));

            modelBuilder.Entity<UiRobot>()
                .Property(e => e.DeletionTime)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_Name", 2) { IsUnique = true }));

            modelBuilder.Entity<UiRobot>()
                .Property(e => e.OrganizationUnitId)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_Name", 3) { IsUnique = true }));

            // A robot license cannot exist without its robot; the foreign key is required.
            modelBuilder.Entity<UiRobotLicense>()
                .HasRequired(x => x.Robot);

            // Environments get the same four-column unique IX_Name index as robots: name, tenant,
            // deletion time and organization unit, in that order.
            modelBuilder.Entity<UiEnvironment>()
                .Property(e => e.Name)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_Name", 0) { IsUnique = true }));

            modelBuilder.Entity<UiEnvironment>()
                .Property(e => e.TenantId)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_Name", 1) { IsUnique = true }));

            modelBuilder.Entity<UiEnvironment>()
                .Property(e => e.DeletionTime)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_Name", 2) { IsUnique = true }));

            modelBuilder.Entity<UiEnvironment>()
                .Property(e => e.OrganizationUnitId)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_Name", 3) { IsUnique = true }));

            // Assets use the same four-column uniqueness rule, so an asset name may repeat only
            // across tenants, organization units or deletion times.
            modelBuilder.Entity<UiAsset>()
                .Property(e => e.Name)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_Name", 0) { IsUnique = true }));

            modelBuilder.Entity<UiAsset>()
                .Property(e => e.TenantId)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_Name", 1) { IsUnique = true }));

            modelBuilder.Entity<UiAsset>()
                .Property(e => e.DeletionTime)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_Name", 2) { IsUnique = true }));

            modelBuilder.Entity<UiAsset>()
                .Property(e => e.OrganizationUnitId)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_Name", 3) { IsUnique = true }));

            // Queue definitions follow the same four-column pattern under the index name
            // IX_QueueDefinition.
            modelBuilder.Entity<UiQueueDefinition>()
                .Property(e => e.Name)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_QueueDefinition", 0) { IsUnique = true }));

            modelBuilder.Entity<UiQueueDefinition>()
                .Property(e => e.TenantId)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_QueueDefinition", 1) { IsUnique = true }));

            modelBuilder.Entity<UiQueueDefinition>()
                .Property(e => e.DeletionTime)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_QueueDefinition", 2) { IsUnique = true }));

            modelBuilder.Entity<UiQueueDefinition>()
                .Property(e => e.OrganizationUnitId)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_QueueDefinition", 3) { IsUnique = true }));

            // RobotId is unique in the session table, which allows at most one session row per
            // robot.
            modelBuilder.Entity<UiSession>()
                .Property(e => e.RobotId)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_RobotId") { IsUnique = true }));

            // A process schedule must reference a release.
            modelBuilder.Entity<UiProcessSchedule>()
                .HasRequired(e => e.Release);

            // Schedules link to their executor robots through ProcessSchedulesXRobots; WithMany()
            // has no argument because UiRobot has no navigation back to schedules.
            modelBuilder.Entity<UiProcessSchedule>()
                .HasMany(s => s.ExecutorRobots)
                .WithMany()
                .Map(c =>
                {
                    c.MapLeftKey("ProcessScheduleId");
                    c.MapRightKey("RobotId");
                    c.ToTable("ProcessSchedulesXRobots");
                });
            // An asset owns its values through the required AssetId foreign key; the value side
            // has no navigation back to the asset.
            modelBuilder.Entity<UiAsset>()
                .HasMany(ca => ca.AssetValues)
                .WithRequired()
                .HasForeignKey(rv => rv.AssetId);

            // Robot and Release are optional on an asset value, so their foreign keys may be null.
            modelBuilder.Entity<UiAssetValue>()
                .HasOptional(x => x.Robot);
            modelBuilder.Entity<UiAssetValue>()
                .HasOptional(x => x.Release);
            // Job keys are unique. IndexAnnotation.AnnotationName is the constant for the same
            // "Index" annotation that the other mappings write as a literal.
            modelBuilder.Entity<UiJob>()
                .Property(e => e.Key)
                .HasColumnAnnotation(
                    IndexAnnotation.AnnotationName,
                    new IndexAnnotation(
                        new IndexAttribute("IX_Key") { IsUnique = true }));


            // A null maximum length removes the length limit on the audit log parameters column.
            modelBuilder.Entity<AuditLog>().Property(e => e.Parameters).HasMaxLength(null);

            // A plain, non-unique index on notification creation time.
            modelBuilder.Entity<NotificationInfo>()
                .Property(e => e.CreationTime)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_CreationTime")));


            // Registers a filter that keeps only rows whose OrganizationUnitId equals the
            // organizationUnitId parameter. The default value 0L applies until Initialize sets or
            // disables it.
            modelBuilder.Filter("MustHaveOrganizationUnit", (IMustHaveOrganizationUnit entity, long organizationUnitId) => entity.OrganizationUnitId == organizationUnitId, 0L);

            // Organization unit display names are unique per tenant and deletion time. The
            // organization unit itself is not part of this key.
            modelBuilder.Entity<OrganizationUnit>()
                .Property(e => e.DisplayName)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_OrganizationUnitDisplayName", 0) { IsUnique = true }));

            modelBuilder.Entity<OrganizationUnit>()
                .Property(e => e.TenantId)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_OrganizationUnitDisplayName", 1) { IsUnique = true }));

            modelBuilder.Entity<OrganizationUnit>()
                .Property(e => e.DeletionTime)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_OrganizationUnitDisplayName", 2) { IsUnique = true }));

            // Tenancy names are unique together with DeletionTime.
            modelBuilder.Entity<UiTenant>()
                .Property(e => e.TenancyName)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_UniqueTenancyName", 0) { IsUnique = true }));

            modelBuilder.Entity<UiTenant>()
                .Property(e => e.DeletionTime)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_UniqueTenancyName", 1) { IsUnique = true }));

            // A non-unique composite index on EntityId then EntityName, for looking up audit
            // entries by entity.
            modelBuilder.Entity<UiAuditLogEntity>()
                .Property(e => e.EntityId)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_EntityNameAndId", 0) { IsUnique = false }));

            modelBuilder.Entity<UiAuditLogEntity>()
                .Property(e => e.EntityName)
                .HasColumnAnnotation(
                    "Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_EntityNameAndId", 1) { IsUnique = false }));
        }


        public override void Initialize()
        {
            // The base initialization runs first, so the session and filter setup it provides are
            // in place before this filter is adjusted.
            base.Initialize();

            // A null session or a session with no user disables the organization unit filter for
            // this context, so every unit's rows are visible.
            if (AbpSession?.UserId == null)
            {
                this.DisableFilter("MustHaveOrganizationUnit");
            }
            else
            {
                // When a user is present but no unit is resolved, the value 0 is used, so the
                // filter then matches only rows whose OrganizationUnitId is 0.
                this.SetFilterGlobalParameterValue("MustHaveOrganizationUnit", "organizationUnitId", GetCurrentOrganizationUnitIdOrNull() ?? 0);
            }
        }

        protected override Abp.Events.Bus.Entities.EntityChangeReport ApplyAbpConcepts()
        {
            // The unit id is stamped before the base call, so ABP's own processing and the save
            // see the filled value.
            SetOrganizationUnitId();
            return base.ApplyAbpConcepts();
        }

        private void SetOrganizationUnitId()
        {
            // Only entries in the Added state are handled. ToList takes a snapshot before the loop
            // changes any entity.
            foreach (var entry in ChangeTracker.Entries().Where(e => e.State == EntityState.Added).ToList())
            {
                CheckAndSetMustHaveOrganizationUnitIdProperty(entry.Entity);
            }
        }

        /// <summary>
        /// Fills OrganizationUnitId on a newly added entity that implements
        /// IMustHaveOrganizationUnit. Other entities are ignored.
        /// </summary>
        private void CheckAndSetMustHaveOrganizationUnitIdProperty(object entityAsObj)
        {
            if (!(entityAsObj is IMustHaveOrganizationUnit))
            {
                return;
            }

            var entity = entityAsObj.As<IMustHaveOrganizationUnit>();
            // A nonzero value set by the caller is kept. Only 0 counts as unset.
            if (entity.OrganizationUnitId != 0)
            {
                return;
            }

            var organizationUnitId = GetCurrentOrganizationUnitIdOrNull();

            if (!organizationUnitId.HasValue)
            {
                // With no resolvable unit the save is aborted before anything is written, because
                // this runs ahead of the base ApplyAbpConcepts.
                throw new AbpException("Please select an organization unit! If you are not part of any organization unit please contact an Administrator.");
            }

            entity.OrganizationUnitId = organizationUnitId.Value;
        }

        /// <summary>
        /// Prefers the organization unit of the current unit of work. It falls back to the session
        /// when there is no provider or no ambient unit of work.
        /// </summary>
        private long? GetCurrentOrganizationUnitIdOrNull()
        {
            if (CurrentUnitOfWorkProvider?.Current == null)
            {
                return AbpSession.GetOrganizationUnitId();
            }

            return CurrentUnitOfWorkProvider.Current.GetOrganizationUnitId();
        }

        /// <summary>
        /// Assigned from outside. When it or its Current value is null, saves are not audited.
        /// </summary>
        public IAuditorProvider AuditorProvider { get; set; }

        public override int SaveChanges()
        {
            // The synchronous save goes through the async audit helper and blocks on it.
            // Task.FromResult means base.SaveChanges runs synchronously at the moment the helper
            // invokes the delegate.
            return SaveChangesForAudit(_ => Task.FromResult(base.SaveChanges()), CancellationToken.None).GetAwaiter().GetResult();
        }

        public override Task<int> SaveChangesAsync(CancellationToken cancellationToken)
        {
            // The caller's cancellation token is passed through to the base async save.
            return SaveChangesForAudit(token => base.SaveChangesAsync(token), cancellationToken);
        }

        /// <summary>
        /// Wraps one database save with audit collection. The saveChanges delegate performs the
        /// actual write, so the synchronous and asynchronous paths share the same ordering.
        /// </summary>
        private async Task<int> SaveChangesForAudit(System.Func<CancellationToken, Task<int>> saveChanges,
            CancellationToken cancellationToken)
        {
            var auditor = AuditorProvider?.Current;
            if (auditor != null)
            {
                // Tracked entries are gathered before the save, and both the modified and added
                // lists below are derived from this same set.
                var entries = AuditorDbContextParser.GetAuditorDbEntityEntries(this);
                if (entries.Any())
                {
                    var auditEntries = new System.Collections.Generic.List<AuditorEntry>();
                    var componentConfig = auditor.Configuration.GetConfigurationForComponent(auditor.Info.Component);

                    // Modified entries are built before the write, while the tracked entities
                    // still hold their pre-save state.
                    var modifiedEntries = AuditorDbContextParser.GetAuditorModifiedEntries(entries, componentConfig,
                        auditor.Configuration);
                    if (modifiedEntries.Any())
                        auditEntries.AddRange(modifiedEntries);

                    // If the save throws, the exception propagates and InsertEntries is never
                    // reached, so nothing is audited for a failed save.
                    var result = await saveChanges(cancellationToken);

                    // Added entries are parsed only after the save, once EF has written
                    // store-generated values such as identity keys back to the new entities.
                    var addedEntries = AuditorDbContextParser.GetAuditorAddedEntries(entries, componentConfig,
                        auditor.Configuration);
                    if (addedEntries.Any())
                        auditEntries.AddRange(addedEntries);

                    // The modified and added entries are handed to the auditor in a single call,
                    // after the save has succeeded.
                    auditor.InsertEntries(auditEntries);

                    return result;
                }
            }

            // With no auditor, or no auditable entries, this is a plain save.
            return await saveChanges(cancellationToken);
        }
    }
}
