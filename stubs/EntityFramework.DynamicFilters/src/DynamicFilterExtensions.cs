// Stand-in for EntityFramework.DynamicFilters: named filters declared on the model builder that
// are added to every query over the entities they apply to (by a command tree interceptor), with
// their parameter values and on/off state filled in per command from the context's scoped values,
// else the global ones.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure.Interception;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace EntityFramework.DynamicFilters
{
    /// <summary>
    /// Keeps filter definitions and their global and per-context on/off state and parameter values
    /// in static dictionaries, which the interceptors read when they rewrite and run each command.
    /// </summary>
    public class DynamicFilterDefinition
    {
        public int Id { get; }
        public string FilterName { get; }
        public Type CLRType { get; }
        public LambdaExpression Predicate { get; }
        public IReadOnlyList<string> ParameterNames { get; }

        internal DynamicFilterDefinition(int id, string filterName, LambdaExpression predicate)
        {
            Id = id;
            FilterName = filterName;
            Predicate = predicate;
            CLRType = predicate.Parameters[0].Type;
            ParameterNames = predicate.Parameters.Skip(1).Select(p => p.Name).ToList();
        }

        internal string ParameterName(string name) => $"DynamicFilterParam_{Id:000}_{name}";
        internal string DisabledParameterName => $"DynamicFilterParam_{Id:000}_IsDisabledX";
    }

    internal class FilterState
    {
        public bool? IsDisabled;
        public readonly ConcurrentDictionary<string, object> ParameterValues = new ConcurrentDictionary<string, object>();
    }

    public static class DynamicFilterExtensions
    {
        private static readonly ConcurrentDictionary<string, DynamicFilterDefinition> Filters = new ConcurrentDictionary<string, DynamicFilterDefinition>();
        private static readonly ConcurrentDictionary<string, FilterState> GlobalStates = new ConcurrentDictionary<string, FilterState>();
        private static readonly ConditionalWeakTable<DbContext, ConcurrentDictionary<string, FilterState>> ScopedStates = new ConditionalWeakTable<DbContext, ConcurrentDictionary<string, FilterState>>();
        private static int _lastId;
        private const string AllFilters = "*";
        private static readonly object InitLock = new object();
        private static bool _initialized;

        internal static IEnumerable<DynamicFilterDefinition> Definitions => Filters.Values;

        private static void InitializeInterceptors()
        {
            lock (InitLock)
            {
                if (_initialized) return;
                _initialized = true;
                DbInterception.Add(new DynamicFilterCommandTreeInterceptor());
                DbInterception.Add(new DynamicFilterCommandInterceptor());
            }
        }

        #region Declaring filters

        /// <summary>Rows pass when the property equals the parameter "value".</summary>
        public static void Filter<TEntity, TProperty>(this DbModelBuilder modelBuilder, string filterName, Expression<Func<TEntity, TProperty>> path, TProperty globalValue)
            => AddPropertyFilter(filterName, path, globalValue);

        public static void Filter<TEntity, TProperty>(this DbModelBuilder modelBuilder, string filterName, Expression<Func<TEntity, TProperty>> path, Func<TProperty> globalFuncValue)
            => AddPropertyFilter(filterName, path, (Func<object>)(() => globalFuncValue()));

        public static void Filter<TEntity>(this DbModelBuilder modelBuilder, string filterName, Expression<Func<TEntity, bool>> predicate)
            => AddFilter(filterName, predicate, new object[0]);

        public static void Filter<TEntity, T0>(this DbModelBuilder modelBuilder, string filterName, Expression<Func<TEntity, T0, bool>> predicate, T0 value0)
            => AddFilter(filterName, predicate, new object[] { value0 });

        public static void Filter<TEntity, T0>(this DbModelBuilder modelBuilder, string filterName, Expression<Func<TEntity, T0, bool>> predicate, Func<T0> value0)
            => AddFilter(filterName, predicate, new object[] { (Func<object>)(() => value0()) });

        public static void Filter<TEntity, T0, T1>(this DbModelBuilder modelBuilder, string filterName, Expression<Func<TEntity, T0, T1, bool>> predicate, T0 value0, T1 value1)
            => AddFilter(filterName, predicate, new object[] { value0, value1 });

        private static void AddPropertyFilter<TEntity, TProperty>(string filterName, Expression<Func<TEntity, TProperty>> path, object globalValue)
        {
            var valueParameter = Expression.Parameter(typeof(TProperty), "value");
            var predicate = Expression.Lambda(Expression.Equal(path.Body, valueParameter), path.Parameters[0], valueParameter);
            AddFilter(filterName, predicate, new[] { globalValue });
        }

        private static void AddFilter(string filterName, LambdaExpression predicate, object[] globalValues)
        {
            InitializeInterceptors();
            var definition = Filters.AddOrUpdate(filterName,
                name => new DynamicFilterDefinition(System.Threading.Interlocked.Increment(ref _lastId), name, predicate),
                (name, existing) => new DynamicFilterDefinition(existing.Id, name, predicate));
            var state = GlobalStates.GetOrAdd(filterName, n => new FilterState());
            for (var i = 0; i < definition.ParameterNames.Count; i++)
                state.ParameterValues.TryAdd(definition.ParameterNames[i], globalValues[i]);
        }

        #endregion

        #region Switching filters on and off

        public static void EnableFilter(this DbContext context, string filterName) => GetScopedState(context, filterName).IsDisabled = false;
        public static void DisableFilter(this DbContext context, string filterName) => GetScopedState(context, filterName).IsDisabled = true;

        /// <summary>Also covers filters the model declares later, when this context's model is not built yet.</summary>
        public static void EnableAllFilters(this DbContext context)
        {
            ScopedStates.GetOrCreateValue(context).GetOrAdd(AllFilters, n => new FilterState()).IsDisabled = false;
            foreach (var name in Filters.Keys) context.EnableFilter(name);
        }

        public static void DisableAllFilters(this DbContext context)
        {
            ScopedStates.GetOrCreateValue(context).GetOrAdd(AllFilters, n => new FilterState()).IsDisabled = true;
            foreach (var name in Filters.Keys) context.DisableFilter(name);
        }

        public static void DisableFilterGlobally(this DbContext context, string filterName) => GlobalStates.GetOrAdd(filterName, n => new FilterState()).IsDisabled = true;
        public static void EnableFilterGlobally(this DbContext context, string filterName) => GlobalStates.GetOrAdd(filterName, n => new FilterState()).IsDisabled = false;

        public static bool IsFilterEnabled(this DbContext context, string filterName) => !IsDisabled(context, filterName);

        #endregion

        #region Parameter values

        public static void SetFilterScopedParameterValue(this DbContext context, string filterName, object value)
            => context.SetFilterScopedParameterValue(filterName, SingleParameterName(filterName), value);

        public static void SetFilterScopedParameterValue(this DbContext context, string filterName, string parameterName, object value)
            => GetScopedState(context, filterName).ParameterValues[parameterName] = value;

        public static void SetFilterScopedParameterValue(this DbContext context, string filterName, string parameterName, Func<object> func)
            => GetScopedState(context, filterName).ParameterValues[parameterName] = func;

        public static void SetFilterGlobalParameterValue(this DbContext context, string filterName, object value)
            => context.SetFilterGlobalParameterValue(filterName, SingleParameterName(filterName), value);

        public static void SetFilterGlobalParameterValue(this DbContext context, string filterName, string parameterName, object value)
            => GlobalStates.GetOrAdd(filterName, n => new FilterState()).ParameterValues[parameterName] = value;

        public static void SetFilterGlobalParameterValue(this DbContext context, string filterName, string parameterName, Func<object> func)
            => GlobalStates.GetOrAdd(filterName, n => new FilterState()).ParameterValues[parameterName] = func;

        public static object GetFilterParameterValue(this DbContext context, string filterName, string parameterName)
        {
            object value = null;
            if (context != null && ScopedStates.TryGetValue(context, out var scoped) && scoped.TryGetValue(filterName, out var state)
                && state.ParameterValues.TryGetValue(parameterName, out value))
                return Unwrap(value);
            if (GlobalStates.TryGetValue(filterName, out state) && state.ParameterValues.TryGetValue(parameterName, out value))
                return Unwrap(value);
            return null;
        }

        public static void ClearScopedParameters(this DbContext context) => ScopedStates.Remove(context);

        #endregion

        internal static bool IsDisabled(DbContext context, string filterName)
        {
            if (context != null && ScopedStates.TryGetValue(context, out var scoped))
            {
                if (scoped.TryGetValue(filterName, out var scopedState) && scopedState.IsDisabled.HasValue) return scopedState.IsDisabled.Value;
                if (scoped.TryGetValue(AllFilters, out scopedState) && scopedState.IsDisabled.HasValue) return scopedState.IsDisabled.Value;
            }
            FilterState state;
            return GlobalStates.TryGetValue(filterName, out state) && state.IsDisabled == true;
        }

        private static object Unwrap(object value) => value is Func<object> func ? func() : value;

        private static FilterState GetScopedState(DbContext context, string filterName)
        {
            if (!Filters.ContainsKey(filterName)) throw new ApplicationException($"Filter name {filterName} not found");
            return ScopedStates.GetOrCreateValue(context).GetOrAdd(filterName, n => new FilterState());
        }

        private static string SingleParameterName(string filterName)
        {
            if (!Filters.TryGetValue(filterName, out var definition)) throw new ApplicationException($"Filter name {filterName} not found");
            if (definition.ParameterNames.Count != 1) throw new ApplicationException($"Filter {filterName} has {definition.ParameterNames.Count} parameters: name the parameter to set");
            return definition.ParameterNames[0];
        }
    }
}
