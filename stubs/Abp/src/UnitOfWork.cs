// Stand-in for ASP.NET Boilerplate (Abp.dll): Abp.Domain.Uow, units of work with data filters,
// the ambient current unit of work, the manager that begins them, and the [UnitOfWork]
// interceptor that wraps repository, application-service and marked methods in one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using Abp.Application.Services;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Runtime.Session;
using Castle.Core;
using Castle.DynamicProxy;
using Castle.MicroKernel;

namespace Abp.Domain.Uow
{
    /// <summary>
    /// Models units of work: each one copies the registered data filters, applies per-call
    /// overrides, and keeps a tenant id that sets the tenant filters' parameters, and every filter
    /// or tenant change returns a handle that undoes it on Dispose. The manager fills unset options
    /// from the defaults. When a Required scope finds a unit already current, it returns only a
    /// handle that checks Complete was called. Otherwise it resolves a new unit that takes the
    /// outer unit's filters and, where it differs, its tenant. That unit stays the ambient one in
    /// an AsyncLocal until it completes, fails or is disposed. The interceptor wraps marked or
    /// conventional methods and awaits their tasks before completing.
    /// </summary>
    public static class AbpDataFilters
    {
        public const string SoftDelete = "SoftDelete";
        public const string MustHaveTenant = "MustHaveTenant";
        public const string MayHaveTenant = "MayHaveTenant";

        public static class Parameters
        {
            public const string TenantId = "tenantId";
        }
    }

    public class DataFilterConfiguration
    {
        public string FilterName { get; }
        public bool IsEnabled { get; }
        public IDictionary<string, object> FilterParameters { get; }

        public DataFilterConfiguration(string filterName, bool isEnabled)
        {
            FilterName = filterName;
            IsEnabled = isEnabled;
            FilterParameters = new Dictionary<string, object>();
        }

        internal DataFilterConfiguration(DataFilterConfiguration filterToClone, bool? isEnabled = null)
            : this(filterToClone.FilterName, isEnabled ?? filterToClone.IsEnabled)
        {
            foreach (var filterParameter in filterToClone.FilterParameters)
                FilterParameters[filterParameter.Key] = filterParameter.Value;
        }
    }

    public class UnitOfWorkOptions
    {
        public TransactionScopeOption? Scope { get; set; }
        public bool? IsTransactional { get; set; }
        public TimeSpan? Timeout { get; set; }
        public IsolationLevel? IsolationLevel { get; set; }
        public TransactionScopeAsyncFlowOption? AsyncFlowOption { get; set; }
        public List<DataFilterConfiguration> FilterOverrides { get; } = new List<DataFilterConfiguration>();

        public UnitOfWorkOptions()
        {
            IsTransactional = true;
            Scope = TransactionScopeOption.Required;
            AsyncFlowOption = TransactionScopeAsyncFlowOption.Enabled;
        }

        internal void FillDefaultsForNonProvidedOptions(IUnitOfWorkDefaultOptions defaultOptions)
        {
            if (!IsTransactional.HasValue) IsTransactional = defaultOptions.IsTransactional;
            if (!Scope.HasValue) Scope = defaultOptions.Scope;
            if (!Timeout.HasValue && defaultOptions.Timeout.HasValue) Timeout = defaultOptions.Timeout.Value;
            if (!IsolationLevel.HasValue && defaultOptions.IsolationLevel.HasValue) IsolationLevel = defaultOptions.IsolationLevel.Value;
        }
    }

    public interface IUnitOfWorkDefaultOptions
    {
        TransactionScopeOption Scope { get; set; }
        bool IsTransactional { get; set; }
        TimeSpan? Timeout { get; set; }
        IsolationLevel? IsolationLevel { get; set; }
        IReadOnlyList<DataFilterConfiguration> Filters { get; }
        void RegisterFilter(string filterName, bool isEnabledByDefault);
        void OverrideFilter(string filterName, bool isEnabledByDefault);
    }

    internal class UnitOfWorkDefaultOptions : IUnitOfWorkDefaultOptions
    {
        private readonly List<DataFilterConfiguration> _filters = new List<DataFilterConfiguration>();
        public TransactionScopeOption Scope { get; set; } = TransactionScopeOption.Required;
        public bool IsTransactional { get; set; } = true;
        public TimeSpan? Timeout { get; set; }
        public IsolationLevel? IsolationLevel { get; set; }
        public IReadOnlyList<DataFilterConfiguration> Filters => _filters;

        public void RegisterFilter(string filterName, bool isEnabledByDefault)
        {
            if (_filters.Any(f => f.FilterName == filterName)) throw new AbpException("There is already a filter with name: " + filterName);
            _filters.Add(new DataFilterConfiguration(filterName, isEnabledByDefault));
        }

        public void OverrideFilter(string filterName, bool isEnabledByDefault)
        {
            _filters.RemoveAll(f => f.FilterName == filterName);
            _filters.Add(new DataFilterConfiguration(filterName, isEnabledByDefault));
        }
    }

    public interface IActiveUnitOfWork
    {
        event EventHandler Completed;
        event EventHandler<UnitOfWorkFailedEventArgs> Failed;
        event EventHandler Disposed;
        UnitOfWorkOptions Options { get; }
        IReadOnlyList<DataFilterConfiguration> Filters { get; }
        bool IsDisposed { get; }
        void SaveChanges();
        Task SaveChangesAsync();
        IDisposable DisableFilter(params string[] filterNames);
        IDisposable EnableFilter(params string[] filterNames);
        bool IsFilterEnabled(string filterName);
        IDisposable SetFilterParameter(string filterName, string parameterName, object value);
        IDisposable SetTenantId(int? tenantId);
        IDisposable SetTenantId(int? tenantId, bool switchMustHaveTenantEnableDisable);
        int? GetTenantId();
    }

    public interface IUnitOfWorkCompleteHandle : IDisposable
    {
        void Complete();
        Task CompleteAsync();
    }

    public interface IUnitOfWork : IActiveUnitOfWork, IUnitOfWorkCompleteHandle
    {
        string Id { get; }
        IUnitOfWork Outer { get; set; }
        void Begin(UnitOfWorkOptions options);
    }

    public class UnitOfWorkFailedEventArgs : EventArgs
    {
        public Exception Exception { get; private set; }
        public UnitOfWorkFailedEventArgs(Exception exception) { Exception = exception; }
    }

    public interface ICurrentUnitOfWorkProvider
    {
        IUnitOfWork Current { get; set; }
    }

    /// <summary>Keeps the current unit of work in the logical call context, so it flows into awaited code.</summary>
    public class AsyncLocalCurrentUnitOfWorkProvider : ICurrentUnitOfWorkProvider, ITransientDependency
    {
        private static readonly AsyncLocal<LocalUowWrapper> AsyncLocalUow = new AsyncLocal<LocalUowWrapper>();

        [DoNotWire]
        public IUnitOfWork Current
        {
            get => GetCurrentUow();
            set => SetCurrentUow(value);
        }

        private static IUnitOfWork GetCurrentUow()
        {
            var uow = AsyncLocalUow.Value?.UnitOfWork;
            if (uow == null) return null;
            if (uow.IsDisposed)
            {
                AsyncLocalUow.Value = null;
                return null;
            }
            return uow;
        }

        private static void SetCurrentUow(IUnitOfWork value)
        {
            lock (AsyncLocalUow)
            {
                if (value == null)
                {
                    if (AsyncLocalUow.Value == null) return;
                    if (AsyncLocalUow.Value.UnitOfWork?.Outer == null)
                    {
                        AsyncLocalUow.Value.UnitOfWork = null;
                        AsyncLocalUow.Value = null;
                        return;
                    }
                    AsyncLocalUow.Value.UnitOfWork = AsyncLocalUow.Value.UnitOfWork.Outer;
                }
                else
                {
                    if (AsyncLocalUow.Value?.UnitOfWork == null)
                    {
                        if (AsyncLocalUow.Value != null) AsyncLocalUow.Value.UnitOfWork = value;
                        AsyncLocalUow.Value = new LocalUowWrapper(value);
                        return;
                    }
                    value.Outer = AsyncLocalUow.Value.UnitOfWork;
                    AsyncLocalUow.Value.UnitOfWork = value;
                }
            }
        }

        private class LocalUowWrapper
        {
            public IUnitOfWork UnitOfWork { get; set; }
            public LocalUowWrapper(IUnitOfWork unitOfWork) { UnitOfWork = unitOfWork; }
        }
    }

    public interface IUnitOfWorkManager
    {
        IActiveUnitOfWork Current { get; }
        IUnitOfWorkCompleteHandle Begin();
        IUnitOfWorkCompleteHandle Begin(TransactionScopeOption scope);
        IUnitOfWorkCompleteHandle Begin(UnitOfWorkOptions options);
    }

    internal class InnerUnitOfWorkCompleteHandle : IUnitOfWorkCompleteHandle
    {
        public const string DidNotCallCompleteMethodExceptionMessage = "Did not call Complete method of a unit of work.";
        private volatile bool _isCompleteCalled;
        private volatile bool _isDisposed;

        public void Complete() => _isCompleteCalled = true;
        public Task CompleteAsync() { _isCompleteCalled = true; return Task.FromResult(0); }

        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            if (!_isCompleteCalled)
            {
                if (HasException()) return;
                throw new AbpException(DidNotCallCompleteMethodExceptionMessage);
            }
        }

        private static bool HasException()
        {
            // Where the runtime cannot tell, assume an exception is on its way, so it is not masked.
            try { return System.Runtime.InteropServices.Marshal.GetExceptionCode() != 0; }
            catch { return true; }
        }
    }

    public class UnitOfWorkManager : IUnitOfWorkManager, ITransientDependency
    {
        private readonly IIocResolver _iocResolver;
        private readonly ICurrentUnitOfWorkProvider _currentUnitOfWorkProvider;
        private readonly IUnitOfWorkDefaultOptions _defaultOptions;

        public IActiveUnitOfWork Current => _currentUnitOfWorkProvider.Current;

        public UnitOfWorkManager(IIocResolver iocResolver, ICurrentUnitOfWorkProvider currentUnitOfWorkProvider, IUnitOfWorkDefaultOptions defaultOptions)
        {
            _iocResolver = iocResolver;
            _currentUnitOfWorkProvider = currentUnitOfWorkProvider;
            _defaultOptions = defaultOptions;
        }

        public IUnitOfWorkCompleteHandle Begin() => Begin(new UnitOfWorkOptions());
        public IUnitOfWorkCompleteHandle Begin(TransactionScopeOption scope) => Begin(new UnitOfWorkOptions { Scope = scope });

        public IUnitOfWorkCompleteHandle Begin(UnitOfWorkOptions options)
        {
            options.FillDefaultsForNonProvidedOptions(_defaultOptions);
            var outerUow = _currentUnitOfWorkProvider.Current;
            if (options.Scope == TransactionScopeOption.Required && outerUow != null)
                return new InnerUnitOfWorkCompleteHandle();

            var uow = _iocResolver.Resolve<IUnitOfWork>();
            uow.Completed += (sender, args) => { _currentUnitOfWorkProvider.Current = null; };
            uow.Failed += (sender, args) => { _currentUnitOfWorkProvider.Current = null; };
            uow.Disposed += (sender, args) => { _iocResolver.Release(uow); };

            // The outer unit of work's filter settings carry into the new one.
            if (outerUow != null)
                options.FillOuterUowFiltersForNonProvidedOptions(outerUow.Filters.ToList());

            uow.Begin(options);
            if (outerUow != null && uow is UnitOfWorkBase uowBase && outerUow.GetTenantId() != uowBase.GetTenantId())
                uow.SetTenantId(outerUow.GetTenantId());
            _currentUnitOfWorkProvider.Current = uow;
            return uow;
        }
    }

    internal static class UnitOfWorkOptionsExtensions
    {
        public static void FillOuterUowFiltersForNonProvidedOptions(this UnitOfWorkOptions options, List<DataFilterConfiguration> filterOverrides)
        {
            foreach (var filterOverride in filterOverrides)
                if (options.FilterOverrides.All(f => f.FilterName != filterOverride.FilterName))
                    options.FilterOverrides.Add(filterOverride);
        }
    }

    public interface IConnectionStringResolver
    {
        string GetNameOrConnectionString(ConnectionStringResolveArgs args);
    }

    public class ConnectionStringResolveArgs : Dictionary<string, object>
    {
        public Abp.MultiTenancy.MultiTenancySides? MultiTenancySide { get; set; }
        public ConnectionStringResolveArgs(Abp.MultiTenancy.MultiTenancySides? multiTenancySide = null) { MultiTenancySide = multiTenancySide; }
    }

    /// <summary>Gives the startup configuration's DefaultNameOrConnectionString, else the "Default" connection string of the config file.</summary>
    public class DefaultConnectionStringResolver : IConnectionStringResolver, ITransientDependency
    {
        private readonly Configuration.Startup.IAbpStartupConfiguration _configuration;
        public DefaultConnectionStringResolver(Configuration.Startup.IAbpStartupConfiguration configuration) { _configuration = configuration; }

        public virtual string GetNameOrConnectionString(ConnectionStringResolveArgs args)
        {
            var defaultConnectionString = _configuration.DefaultNameOrConnectionString;
            if (!string.IsNullOrWhiteSpace(defaultConnectionString)) return defaultConnectionString;
            if (System.Configuration.ConfigurationManager.ConnectionStrings["Default"] != null) return "Default";
            if (System.Configuration.ConfigurationManager.ConnectionStrings.Count == 1) return System.Configuration.ConfigurationManager.ConnectionStrings[0].ConnectionString;
            throw new AbpException("Could not find a connection string definition for the application. Set IAbpStartupConfiguration.DefaultNameOrConnectionString or add a 'Default' connection string to application .config file.");
        }
    }

    /// <summary>The common part of every unit of work: options, data filters and their parameters, tenant, completion.</summary>
    public abstract class UnitOfWorkBase : IUnitOfWork
    {
        public string Id { get; }
        [DoNotWire] public IUnitOfWork Outer { get; set; }
        public event EventHandler Completed;
        public event EventHandler<UnitOfWorkFailedEventArgs> Failed;
        public event EventHandler Disposed;
        public UnitOfWorkOptions Options { get; private set; }
        public IReadOnlyList<DataFilterConfiguration> Filters => _filters.ToList().AsReadOnly();
        private readonly List<DataFilterConfiguration> _filters;
        public bool IsDisposed { get; private set; }
        public IAbpSession AbpSession { private get; set; } = NullAbpSession.Instance;

        protected IUnitOfWorkDefaultOptions DefaultOptions { get; }
        protected IConnectionStringResolver ConnectionStringResolver { get; }
        protected int? CurrentTenantId { get; private set; }

        private bool _isBeginCalledBefore;
        private bool _isCompleteCalledBefore;
        private bool _succeed;
        private Exception _exception;

        protected UnitOfWorkBase(IConnectionStringResolver connectionStringResolver, IUnitOfWorkDefaultOptions defaultOptions)
        {
            DefaultOptions = defaultOptions;
            ConnectionStringResolver = connectionStringResolver;
            Id = Guid.NewGuid().ToString("N");
            _filters = defaultOptions.Filters.Select(f => new DataFilterConfiguration(f)).ToList();
        }

        public void Begin(UnitOfWorkOptions options)
        {
            if (_isBeginCalledBefore) throw new AbpException("This unit of work has started before. Can not call Start method more than once.");
            _isBeginCalledBefore = true;
            Options = options ?? throw new ArgumentNullException(nameof(options));
            foreach (var filterOverride in options.FilterOverrides)
            {
                var index = _filters.FindIndex(f => f.FilterName == filterOverride.FilterName);
                if (index >= 0) _filters[index] = filterOverride;
            }
            // The host (no tenant) sees every tenant's rows, unless the options say otherwise.
            var mustHaveTenant = _filters.FindIndex(f => f.FilterName == AbpDataFilters.MustHaveTenant);
            if (AbpSession.TenantId == null && mustHaveTenant >= 0 && options.FilterOverrides.All(f => f.FilterName != AbpDataFilters.MustHaveTenant))
                _filters[mustHaveTenant] = new DataFilterConfiguration(_filters[mustHaveTenant], false);
            SetTenantId(AbpSession.TenantId, false);
            BeginUow();
        }

        public abstract void SaveChanges();
        public abstract Task SaveChangesAsync();

        public IDisposable DisableFilter(params string[] filterNames)
        {
            var disabledFilters = new List<string>();
            foreach (var filterName in filterNames)
            {
                var filterIndex = GetFilterIndex(filterName);
                if (_filters[filterIndex].IsEnabled)
                {
                    disabledFilters.Add(filterName);
                    _filters[filterIndex] = new DataFilterConfiguration(_filters[filterIndex], false);
                }
            }
            disabledFilters.ForEach(ApplyDisableFilter);
            return new DisposeAction(() => EnableFilter(disabledFilters.ToArray()));
        }

        public IDisposable EnableFilter(params string[] filterNames)
        {
            var enabledFilters = new List<string>();
            foreach (var filterName in filterNames)
            {
                var filterIndex = GetFilterIndex(filterName);
                if (!_filters[filterIndex].IsEnabled)
                {
                    enabledFilters.Add(filterName);
                    _filters[filterIndex] = new DataFilterConfiguration(_filters[filterIndex], true);
                }
            }
            enabledFilters.ForEach(ApplyEnableFilter);
            return new DisposeAction(() => DisableFilter(enabledFilters.ToArray()));
        }

        public bool IsFilterEnabled(string filterName) => GetFilter(filterName).IsEnabled;

        public IDisposable SetFilterParameter(string filterName, string parameterName, object value)
        {
            var filterIndex = GetFilterIndex(filterName);
            var newfilter = new DataFilterConfiguration(_filters[filterIndex]);
            newfilter.FilterParameters.TryGetValue(parameterName, out var oldValue);
            var hasOldValue = newfilter.FilterParameters.ContainsKey(parameterName);
            newfilter.FilterParameters[parameterName] = value;
            _filters[filterIndex] = newfilter;
            ApplyFilterParameterValue(filterName, parameterName, value);
            return new DisposeAction(() =>
            {
                if (hasOldValue) SetFilterParameter(filterName, parameterName, oldValue);
            });
        }

        public IDisposable SetTenantId(int? tenantId) => SetTenantId(tenantId, true);

        public virtual IDisposable SetTenantId(int? tenantId, bool switchMustHaveTenantEnableDisable)
        {
            var oldTenantId = CurrentTenantId;
            CurrentTenantId = tenantId;
            IDisposable mustHaveTenantEnableChange = switchMustHaveTenantEnableDisable
                ? (tenantId == null ? DisableFilter(AbpDataFilters.MustHaveTenant) : EnableFilter(AbpDataFilters.MustHaveTenant))
                : NullDisposable.Instance;
            var mayHaveTenantChange = SetFilterParameter(AbpDataFilters.MayHaveTenant, AbpDataFilters.Parameters.TenantId, tenantId);
            var mustHaveTenantChange = SetFilterParameter(AbpDataFilters.MustHaveTenant, AbpDataFilters.Parameters.TenantId, tenantId ?? 0);
            return new DisposeAction(() =>
            {
                mayHaveTenantChange.Dispose();
                mustHaveTenantChange.Dispose();
                mustHaveTenantEnableChange.Dispose();
                CurrentTenantId = oldTenantId;
            });
        }

        public int? GetTenantId() => CurrentTenantId;

        public void Complete()
        {
            PreventMultipleComplete();
            try
            {
                CompleteUow();
                _succeed = true;
                OnCompleted();
            }
            catch (Exception ex)
            {
                _exception = ex;
                throw;
            }
        }

        public async Task CompleteAsync()
        {
            PreventMultipleComplete();
            try
            {
                await CompleteUowAsync();
                _succeed = true;
                OnCompleted();
            }
            catch (Exception ex)
            {
                _exception = ex;
                throw;
            }
        }

        public void Dispose()
        {
            if (!_isBeginCalledBefore || IsDisposed) return;
            IsDisposed = true;
            if (!_succeed) OnFailed(_exception);
            DisposeUow();
            OnDisposed();
        }

        protected virtual void BeginUow() { }
        protected abstract void CompleteUow();
        protected abstract Task CompleteUowAsync();
        protected abstract void DisposeUow();
        protected virtual void ApplyDisableFilter(string filterName) { }
        protected virtual void ApplyEnableFilter(string filterName) { }
        protected virtual void ApplyFilterParameterValue(string filterName, string parameterName, object value) { }

        protected virtual string ResolveConnectionString(ConnectionStringResolveArgs args) => ConnectionStringResolver.GetNameOrConnectionString(args);

        protected virtual void OnCompleted() => Completed?.Invoke(this, EventArgs.Empty);
        protected virtual void OnFailed(Exception exception) => Failed?.Invoke(this, new UnitOfWorkFailedEventArgs(exception));
        protected virtual void OnDisposed() => Disposed?.Invoke(this, EventArgs.Empty);

        private void PreventMultipleComplete()
        {
            if (_isCompleteCalledBefore) throw new AbpException("Complete is called before!");
            _isCompleteCalledBefore = true;
        }

        private DataFilterConfiguration GetFilter(string filterName)
            => _filters.FirstOrDefault(f => f.FilterName == filterName) ?? throw new AbpException("Unknown filter name: " + filterName + ". Be sure this filter is registered before.");

        private int GetFilterIndex(string filterName)
        {
            var filterIndex = _filters.FindIndex(f => f.FilterName == filterName);
            if (filterIndex < 0) throw new AbpException("Unknown filter name: " + filterName + ". Be sure this filter is registered before.");
            return filterIndex;
        }

        public override string ToString() => $"[UnitOfWork {Id}]";
    }

    /// <summary>Marks a method (or every method of a class) to run inside a unit of work.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class | AttributeTargets.Interface)]
    public class UnitOfWorkAttribute : Attribute
    {
        public TransactionScopeOption? Scope { get; set; }
        public bool? IsTransactional { get; set; }
        public TimeSpan? Timeout { get; set; }
        public IsolationLevel? IsolationLevel { get; set; }
        public bool IsDisabled { get; set; }

        public UnitOfWorkAttribute() { }
        public UnitOfWorkAttribute(bool isTransactional) { IsTransactional = isTransactional; }
        public UnitOfWorkAttribute(int timeout) { Timeout = TimeSpan.FromMilliseconds(timeout); }
        public UnitOfWorkAttribute(bool isTransactional, int timeout) { IsTransactional = isTransactional; Timeout = TimeSpan.FromMilliseconds(timeout); }
        public UnitOfWorkAttribute(IsolationLevel isolationLevel) { IsTransactional = true; IsolationLevel = isolationLevel; }
        public UnitOfWorkAttribute(TransactionScopeOption scope) { IsTransactional = true; Scope = scope; }
        public UnitOfWorkAttribute(TransactionScopeOption scope, bool isTransactional) { Scope = scope; IsTransactional = isTransactional; }

        internal UnitOfWorkOptions CreateOptions() => new UnitOfWorkOptions { IsTransactional = IsTransactional, IsolationLevel = IsolationLevel, Timeout = Timeout, Scope = Scope };

        internal static UnitOfWorkAttribute GetUnitOfWorkAttributeOrNull(MethodInfo methodInfo)
        {
            var attr = methodInfo.GetCustomAttributes(typeof(UnitOfWorkAttribute), true).OfType<UnitOfWorkAttribute>().FirstOrDefault();
            if (attr != null) return attr;
            return methodInfo.DeclaringType?.GetCustomAttributes(typeof(UnitOfWorkAttribute), true).OfType<UnitOfWorkAttribute>().FirstOrDefault();
        }

        /// <summary>
        /// In this stub the conventional unit-of-work classes are fixed to repositories and
        /// application services, whereas ABP reads them from the default options'
        /// ConventionalUowSelectors list, which modules can extend.
        /// </summary>
        internal static bool IsConventionalUowClass(Type type) => typeof(IRepository).IsAssignableFrom(type) || typeof(IApplicationService).IsAssignableFrom(type);
    }

    public static class UnitOfWorkHelper
    {
        public static bool IsUnitOfWorkType(TypeInfo implementationType) => UnitOfWorkAttribute.IsConventionalUowClass(implementationType) || HasUnitOfWorkAttribute(implementationType);

        public static bool HasUnitOfWorkAttribute(MemberInfo memberInfo) => memberInfo.IsDefined(typeof(UnitOfWorkAttribute), true);

        internal static bool AnyMethodHasUnitOfWork(TypeInfo implementationType)
            => implementationType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any(HasUnitOfWorkAttribute);
    }

    /// <summary>Adds the unit-of-work interceptor to every component that needs one.</summary>
    internal static class UnitOfWorkRegistrar
    {
        public static void Initialize(IIocManager iocManager)
        {
            iocManager.IocContainer.Register(Castle.MicroKernel.Registration.Component.For<UnitOfWorkInterceptor>().LifestyleTransient());
            iocManager.IocContainer.Kernel.ComponentRegistered += (key, handler) =>
            {
                var implementationType = handler.ComponentModel.Implementation.GetTypeInfo();
                if (UnitOfWorkHelper.IsUnitOfWorkType(implementationType) || UnitOfWorkHelper.AnyMethodHasUnitOfWork(implementationType))
                    handler.ComponentModel.Interceptors.Add(new InterceptorReference(typeof(UnitOfWorkInterceptor)));
            };
        }
    }

    public class UnitOfWorkInterceptor : IInterceptor
    {
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IUnitOfWorkDefaultOptions _unitOfWorkOptions;

        public UnitOfWorkInterceptor(IUnitOfWorkManager unitOfWorkManager, IUnitOfWorkDefaultOptions unitOfWorkOptions)
        {
            _unitOfWorkManager = unitOfWorkManager;
            _unitOfWorkOptions = unitOfWorkOptions;
        }

        public void Intercept(IInvocation invocation)
        {
            var method = invocation.MethodInvocationTarget ?? invocation.Method;
            var unitOfWorkAttr = UnitOfWorkAttribute.GetUnitOfWorkAttributeOrNull(method);
            if (unitOfWorkAttr == null && invocation.InvocationTarget != null && UnitOfWorkAttribute.IsConventionalUowClass(invocation.InvocationTarget.GetType()))
                unitOfWorkAttr = new UnitOfWorkAttribute();
            if (unitOfWorkAttr == null || unitOfWorkAttr.IsDisabled)
            {
                invocation.Proceed();
                return;
            }

            var options = unitOfWorkAttr.CreateOptions();
            if (Threading.AsyncHelper.IsAsyncMethod(invocation.Method))
                PerformAsyncUow(invocation, options);
            else
                using (var uow = _unitOfWorkManager.Begin(options))
                {
                    invocation.Proceed();
                    uow.Complete();
                }
        }

        private void PerformAsyncUow(IInvocation invocation, UnitOfWorkOptions options)
        {
            var uow = _unitOfWorkManager.Begin(options);
            try
            {
                invocation.Proceed();
            }
            catch
            {
                uow.Dispose();
                throw;
            }

            if (invocation.Method.ReturnType == typeof(Task))
            {
                invocation.ReturnValue = AwaitTaskWithPostActionAndFinally((Task)invocation.ReturnValue, uow);
            }
            else
            {
                var resultType = invocation.Method.ReturnType.GetGenericArguments()[0];
                invocation.ReturnValue = typeof(UnitOfWorkInterceptor)
                    .GetMethod(nameof(AwaitTaskWithPostActionAndFinallyAndGetResult), BindingFlags.NonPublic | BindingFlags.Static)
                    .MakeGenericMethod(resultType)
                    .Invoke(null, new[] { invocation.ReturnValue, uow });
            }
        }

        private static async Task AwaitTaskWithPostActionAndFinally(Task actualReturnValue, IUnitOfWorkCompleteHandle uow)
        {
            try
            {
                await actualReturnValue;
                await uow.CompleteAsync();
            }
            finally
            {
                uow.Dispose();
            }
        }

        private static async Task<T> AwaitTaskWithPostActionAndFinallyAndGetResult<T>(Task<T> actualReturnValue, IUnitOfWorkCompleteHandle uow)
        {
            try
            {
                var result = await actualReturnValue;
                await uow.CompleteAsync();
                return result;
            }
            finally
            {
                uow.Dispose();
            }
        }
    }
}

namespace Abp
{
    public class DisposeAction : IDisposable
    {
        private Action _action;
        public DisposeAction(Action action) { _action = action ?? throw new ArgumentNullException(nameof(action)); }
        public void Dispose()
        {
            var action = Interlocked.Exchange(ref _action, null);
            action?.Invoke();
        }
    }

    public sealed class NullDisposable : IDisposable
    {
        public static NullDisposable Instance { get; } = new NullDisposable();
        private NullDisposable() { }
        public void Dispose() { }
    }
}
