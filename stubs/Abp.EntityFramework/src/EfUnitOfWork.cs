// Stand-in for ASP.NET Boilerplate (Abp.EntityFramework.dll): the EF unit of work (one DbContext
// per context type and connection inside a unit of work, saved and committed on Complete, with the
// unit of work's filters applied to each), the DbContext provider and resolver.
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using EntityFramework.DynamicFilters;

namespace Abp.EntityFramework
{
    public interface IDbContextProvider<out TDbContext> where TDbContext : DbContext
    {
        TDbContext GetDbContext();
        TDbContext GetDbContext(MultiTenancySides? multiTenancySide);
    }

    /// <summary>Hands out the DbContext of the current unit of work.</summary>
    public class UnitOfWorkDbContextProvider<TDbContext> : IDbContextProvider<TDbContext> where TDbContext : DbContext
    {
        private readonly ICurrentUnitOfWorkProvider _currentUnitOfWorkProvider;
        public UnitOfWorkDbContextProvider(ICurrentUnitOfWorkProvider currentUnitOfWorkProvider) { _currentUnitOfWorkProvider = currentUnitOfWorkProvider; }
        public TDbContext GetDbContext() => GetDbContext(null);
        public TDbContext GetDbContext(MultiTenancySides? multiTenancySide) => _currentUnitOfWorkProvider.Current.GetDbContext<TDbContext>(multiTenancySide);
    }

    /// <summary>Always the one context given; for code that runs outside units of work.</summary>
    public sealed class SimpleDbContextProvider<TDbContext> : IDbContextProvider<TDbContext> where TDbContext : DbContext
    {
        public TDbContext DbContext { get; }
        public SimpleDbContextProvider(TDbContext dbContext) { DbContext = dbContext; }
        public TDbContext GetDbContext() => DbContext;
        public TDbContext GetDbContext(MultiTenancySides? multiTenancySide) => DbContext;
    }

    public interface IDbContextResolver
    {
        TDbContext Resolve<TDbContext>(string connectionString) where TDbContext : DbContext;
    }

    public class DefaultDbContextResolver : IDbContextResolver, ITransientDependency
    {
        private readonly IIocResolver _iocResolver;
        public DefaultDbContextResolver(IIocResolver iocResolver) { _iocResolver = iocResolver; }
        public TDbContext Resolve<TDbContext>(string connectionString) where TDbContext : DbContext
            => _iocResolver.Resolve<TDbContext>(new { nameOrConnectionString = connectionString });
    }

    public static class UnitOfWorkExtensions
    {
        public static TDbContext GetDbContext<TDbContext>(this IActiveUnitOfWork unitOfWork, MultiTenancySides? multiTenancySide = null) where TDbContext : DbContext
        {
            if (unitOfWork == null) throw new ArgumentNullException(nameof(unitOfWork), "A DbContext can only be created inside a unit of work!");
            if (!(unitOfWork is EfUnitOfWork efUnitOfWork)) throw new ArgumentException("unitOfWork is not type of " + typeof(EfUnitOfWork).FullName, nameof(unitOfWork));
            return efUnitOfWork.GetOrCreateDbContext<TDbContext>(multiTenancySide);
        }
    }

    public class EfUnitOfWork : UnitOfWorkBase, ITransientDependency
    {
        protected IDictionary<string, DbContext> ActiveDbContexts { get; } = new Dictionary<string, DbContext>();
        protected IIocResolver IocResolver { get; }
        private readonly IDbContextResolver _dbContextResolver;
        /// <summary>
        /// Each DbContext gets its own transaction on its own connection, and CommitTransactions
        /// commits them one after another. ABP's default EF6 unit of work instead runs
        /// transactional work inside a System.Transactions TransactionScope that spans all of its
        /// contexts.
        /// </summary>
        private readonly Dictionary<DbContext, DbContextTransaction> _transactions = new Dictionary<DbContext, DbContextTransaction>();

        public EfUnitOfWork(IIocResolver iocResolver, IConnectionStringResolver connectionStringResolver, IDbContextResolver dbContextResolver, IUnitOfWorkDefaultOptions defaultOptions)
            : base(connectionStringResolver, defaultOptions)
        {
            IocResolver = iocResolver;
            _dbContextResolver = dbContextResolver;
        }

        public IReadOnlyList<DbContext> GetAllActiveDbContexts() => ActiveDbContexts.Values.ToList();

        public override void SaveChanges()
        {
            foreach (var dbContext in GetAllActiveDbContexts()) SaveChangesInDbContext(dbContext);
        }

        public override async Task SaveChangesAsync()
        {
            foreach (var dbContext in GetAllActiveDbContexts()) await SaveChangesInDbContextAsync(dbContext);
        }

        protected override void CompleteUow()
        {
            SaveChanges();
            CommitTransactions();
        }

        protected override async Task CompleteUowAsync()
        {
            await SaveChangesAsync();
            CommitTransactions();
        }

        private void CommitTransactions()
        {
            foreach (var transaction in _transactions.Values) transaction.Commit();
            foreach (var transaction in _transactions.Values) transaction.Dispose();
            _transactions.Clear();
        }

        public virtual TDbContext GetOrCreateDbContext<TDbContext>(MultiTenancySides? multiTenancySide = null) where TDbContext : DbContext
        {
            var connectionStringResolveArgs = new ConnectionStringResolveArgs(multiTenancySide);
            connectionStringResolveArgs["DbContextType"] = typeof(TDbContext);
            // Both entries get the requested type itself. ABP sets the concrete type through its
            // DbContext type matcher, so here a request for a base context class is not mapped to
            // the derived context. The cache key below also uses the requested type, not the
            // concrete one.
            connectionStringResolveArgs["DbContextConcreteType"] = typeof(TDbContext);
            var connectionString = ResolveConnectionString(connectionStringResolveArgs);
            var dbContextKey = typeof(TDbContext).FullName + "#" + connectionString;

            if (!ActiveDbContexts.TryGetValue(dbContextKey, out var dbContext))
            {
                dbContext = _dbContextResolver.Resolve<TDbContext>(connectionString);
                if (Options.Timeout.HasValue && !dbContext.Database.CommandTimeout.HasValue)
                    dbContext.Database.CommandTimeout = Convert.ToInt32(Options.Timeout.Value.TotalSeconds);
                ApplyCurrentFilters(dbContext);
                ActiveDbContexts[dbContextKey] = dbContext;
                // With no isolation level asked for, read committed: SQLite then begins a deferred
                // transaction that takes the write lock only when it first writes.
                if (Options.IsTransactional == true)
                    _transactions[dbContext] = dbContext.Database.BeginTransaction(
                        ToDataIsolationLevel(Options.IsolationLevel ?? System.Transactions.IsolationLevel.ReadCommitted));
            }

            return (TDbContext)dbContext;
        }

        private static System.Data.IsolationLevel ToDataIsolationLevel(System.Transactions.IsolationLevel isolationLevel)
            => (System.Data.IsolationLevel)Enum.Parse(typeof(System.Data.IsolationLevel), isolationLevel.ToString());

        /// <summary>The unit of work's filter switches and parameters override the context's own.</summary>
        protected virtual void ApplyCurrentFilters(DbContext dbContext)
        {
            foreach (var filter in Filters)
            {
                if (filter.IsEnabled) dbContext.EnableFilter(filter.FilterName);
                else dbContext.DisableFilter(filter.FilterName);
                foreach (var filterParameter in filter.FilterParameters)
                {
                    if (filterParameter.Value is Func<object> func) dbContext.SetFilterScopedParameterValue(filter.FilterName, filterParameter.Key, func);
                    else dbContext.SetFilterScopedParameterValue(filter.FilterName, filterParameter.Key, filterParameter.Value);
                }
            }
        }

        protected override void ApplyDisableFilter(string filterName)
        {
            foreach (var activeDbContext in ActiveDbContexts.Values) activeDbContext.DisableFilter(filterName);
        }

        protected override void ApplyEnableFilter(string filterName)
        {
            foreach (var activeDbContext in ActiveDbContexts.Values) activeDbContext.EnableFilter(filterName);
        }

        protected override void ApplyFilterParameterValue(string filterName, string parameterName, object value)
        {
            foreach (var activeDbContext in ActiveDbContexts.Values)
            {
                if (value is Func<object> func) activeDbContext.SetFilterScopedParameterValue(filterName, parameterName, func);
                else activeDbContext.SetFilterScopedParameterValue(filterName, parameterName, value);
            }
        }

        protected override void DisposeUow()
        {
            foreach (var transaction in _transactions.Values) transaction.Dispose();
            _transactions.Clear();
            foreach (var context in GetAllActiveDbContexts()) Release(context);
            ActiveDbContexts.Clear();
        }

        protected virtual void SaveChangesInDbContext(DbContext dbContext) => dbContext.SaveChanges();
        protected virtual Task SaveChangesInDbContextAsync(DbContext dbContext) => dbContext.SaveChangesAsync();

        protected virtual void Release(DbContext dbContext)
        {
            dbContext.Dispose();
            IocResolver.Release(dbContext);
        }
    }
}
