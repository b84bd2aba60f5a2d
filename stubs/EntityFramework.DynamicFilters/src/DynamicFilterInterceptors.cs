// Stand-in for EntityFramework.DynamicFilters: the interceptors. The command tree interceptor adds
// each filter's predicate, as store SQL with parameters, on top of every scan of a table whose
// entity type the filter applies to; the command interceptor sets those parameters' values (and
// whether the filter is off) when the command runs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Common.CommandTrees.ExpressionBuilder;
using System.Data.Entity.Core.Mapping;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure.Interception;
using System.Linq;
using System.Linq.Expressions;

namespace EntityFramework.DynamicFilters
{
    /// <summary>
    /// Rewrites each store query so that every table scan whose mapped entity types all fit a
    /// declared filter is wrapped in that filter's predicate. Each predicate is OR'ed with a test
    /// that the filter's disabled parameter is not null. When each command runs, those parameters
    /// are filled from the running context's scoped filter state, or else from the global state.
    /// </summary>
    internal class DynamicFilterCommandTreeInterceptor : IDbCommandTreeInterceptor
    {
        public void TreeCreated(DbCommandTreeInterceptionContext interceptionContext)
        {
            if (interceptionContext.OriginalResult.DataSpace != DataSpace.SSpace) return;
            if (!(interceptionContext.Result is DbQueryCommandTree queryCommand)) return;
            var visitor = new FilterQueryVisitor(queryCommand.MetadataWorkspace);
            var newQuery = queryCommand.Query.Accept(visitor);
            if (visitor.Changed)
                interceptionContext.Result = new DbQueryCommandTree(queryCommand.MetadataWorkspace, queryCommand.DataSpace, newQuery, true, queryCommand.UseDatabaseNullSemantics);
        }
    }

    internal class TableInfo
    {
        public List<Type> ClrTypes = new List<Type>();
        public Dictionary<string, string> Columns = new Dictionary<string, string>();
    }

    internal class FilterQueryVisitor : DefaultExpressionVisitor
    {
        private static readonly ConcurrentDictionary<Tuple<MetadataWorkspace, string>, TableInfo> Tables = new ConcurrentDictionary<Tuple<MetadataWorkspace, string>, TableInfo>();
        private readonly MetadataWorkspace _workspace;
        private int _aliasCounter;
        public bool Changed { get; private set; }

        public FilterQueryVisitor(MetadataWorkspace workspace) { _workspace = workspace; }

        public override DbExpression Visit(DbScanExpression expression)
        {
            var result = base.Visit(expression);
            var table = Tables.GetOrAdd(Tuple.Create(_workspace, expression.Target.EntityContainer.Name + "." + expression.Target.Name), k => ReadTable(expression.Target));
            if (table.ClrTypes.Count == 0) return result;
            var filters = DynamicFilterExtensions.Definitions
                .Where(f => table.ClrTypes.All(t => f.CLRType.IsAssignableFrom(t)))
                .OrderBy(f => f.Id).ToList();
            if (filters.Count == 0) return result;

            var binding = result.BindAs("DynamicFilter" + (++_aliasCounter));
            DbExpression predicate = null;
            foreach (var filter in filters)
            {
                var filterPredicate = new LambdaToDbExpression(filter, binding, table, _workspace).Convert();
                var disabled = StoreBoolean().Parameter(filter.DisabledParameterName);
                var clause = disabled.IsNull().Not().Or(filterPredicate);
                predicate = predicate == null ? clause : predicate.And(clause);
            }
            Changed = true;
            return binding.Filter(predicate);
        }

        private TypeUsage StoreBoolean()
            => TypeUsage.CreateDefaultTypeUsage(_workspace.GetItems<PrimitiveType>(DataSpace.SSpace).First(t => t.PrimitiveTypeKind == PrimitiveTypeKind.Boolean));

        /// <summary>The CLR entity types stored in a table and the column of each property.</summary>
        private TableInfo ReadTable(EntitySetBase storeSet)
        {
            var info = new TableInfo();
            if (!_workspace.TryGetItemCollection(DataSpace.CSSpace, out var mappingItems)) return info;
            var objectItems = (ObjectItemCollection)_workspace.GetItemCollection(DataSpace.OSpace);
            foreach (var containerMapping in mappingItems.GetItems<EntityContainerMapping>())
                foreach (var setMapping in containerMapping.EntitySetMappings)
                    foreach (var typeMapping in setMapping.EntityTypeMappings)
                        foreach (var fragment in typeMapping.Fragments.Where(f => f.StoreEntitySet == storeSet))
                        {
                            var entityTypes = typeMapping.EntityType != null ? new[] { typeMapping.EntityType } : typeMapping.IsOfEntityTypes.ToArray();
                            foreach (var entityType in entityTypes)
                            {
                                var objectType = (StructuralType)_workspace.GetObjectSpaceType(entityType);
                                var clrType = objectItems.GetClrType(objectType);
                                if (!info.ClrTypes.Contains(clrType)) info.ClrTypes.Add(clrType);
                            }
                            foreach (var propertyMapping in fragment.PropertyMappings.OfType<ScalarPropertyMapping>())
                                info.Columns[propertyMapping.Property.Name] = propertyMapping.Column.Name;
                        }
            return info;
        }
    }

    /// <summary>Turns a filter's lambda into a store predicate over the bound table.</summary>
    internal class LambdaToDbExpression
    {
        private readonly DynamicFilterDefinition _filter;
        private readonly DbExpressionBinding _binding;
        private readonly TableInfo _table;
        private readonly MetadataWorkspace _workspace;

        public LambdaToDbExpression(DynamicFilterDefinition filter, DbExpressionBinding binding, TableInfo table, MetadataWorkspace workspace)
        {
            _filter = filter;
            _binding = binding;
            _table = table;
            _workspace = workspace;
        }

        public DbExpression Convert()
        {
            var body = _filter.Predicate.Body;
            var result = ConvertNode(body, null);
            if (IsColumn(StripConvert(body)) || IsParameter(StripConvert(body)))
                result = result.Equal(DbExpression.FromBoolean(true));
            return result;
        }

        private static Expression StripConvert(Expression e)
        {
            while (e.NodeType == ExpressionType.Convert || e.NodeType == ExpressionType.ConvertChecked) e = ((UnaryExpression)e).Operand;
            return e;
        }

        private bool IsColumn(Expression e) => e is MemberExpression m && m.Expression == _filter.Predicate.Parameters[0];
        private bool IsParameter(Expression e) => e is ParameterExpression p && p != _filter.Predicate.Parameters[0];
        private static bool IsNullConstant(Expression e) => e is ConstantExpression c && c.Value == null;

        /// <summary>
        /// Only &amp;&amp;, ||, !, ==, !=, entity properties, filter parameters and constants are
        /// translated in this stub, and anything else, such as &lt; or a call to Contains, throws
        /// NotSupportedException, whereas the library also translates comparison operators and a
        /// set of method calls.
        /// </summary>
        private DbExpression ConvertNode(Expression node, TypeUsage typeHint)
        {
            node = StripConvert(node);
            switch (node.NodeType)
            {
                case ExpressionType.AndAlso:
                    return ConvertPredicate(((BinaryExpression)node).Left).And(ConvertPredicate(((BinaryExpression)node).Right));
                case ExpressionType.OrElse:
                    return ConvertPredicate(((BinaryExpression)node).Left).Or(ConvertPredicate(((BinaryExpression)node).Right));
                case ExpressionType.Not:
                    return ConvertPredicate(((UnaryExpression)node).Operand).Not();
                case ExpressionType.Equal:
                    return ConvertEqual((BinaryExpression)node);
                case ExpressionType.NotEqual:
                    return ConvertEqual((BinaryExpression)node).Not();
                case ExpressionType.MemberAccess when IsColumn(node):
                    var member = (MemberExpression)node;
                    if (!_table.Columns.TryGetValue(member.Member.Name, out var column))
                        throw new ApplicationException($"Filter {_filter.FilterName}: property {member.Member.Name} has no column");
                    return _binding.Variable.Property(column);
                case ExpressionType.Parameter:
                    var parameter = (ParameterExpression)node;
                    return (typeHint ?? BooleanType()).Parameter(_filter.ParameterName(parameter.Name));
                case ExpressionType.Constant:
                    var value = ((ConstantExpression)node).Value;
                    return value is bool b ? DbExpression.FromBoolean(b) : (typeHint != null ? typeHint.Constant(value) : DbExpression.FromString(value.ToString()));
                default:
                    throw new NotSupportedException($"Filter {_filter.FilterName}: expression {node.NodeType} is not supported");
            }
        }

        private DbExpression ConvertPredicate(Expression node)
        {
            var stripped = StripConvert(node);
            var result = ConvertNode(stripped, null);
            return IsColumn(stripped) || IsParameter(stripped) ? result.Equal(DbExpression.FromBoolean(true)) : result;
        }

        /// <summary>Null compares as in C#: equal to null only when null; a nullable parameter equal to a null column matches.</summary>
        private DbExpression ConvertEqual(BinaryExpression node)
        {
            var left = StripConvert(node.Left);
            var right = StripConvert(node.Right);
            if (IsNullConstant(right)) return ConvertNode(left, null).IsNull();
            if (IsNullConstant(left)) return ConvertNode(right, null).IsNull();

            DbExpression leftExpression, rightExpression;
            if (IsColumn(left))
            {
                leftExpression = ConvertNode(left, null);
                rightExpression = ConvertNode(right, leftExpression.ResultType);
            }
            else
            {
                rightExpression = ConvertNode(right, null);
                leftExpression = ConvertNode(left, rightExpression.ResultType);
            }

            var equal = leftExpression.Equal(rightExpression);
            var nullable = !node.Left.Type.IsValueType || Nullable.GetUnderlyingType(node.Left.Type) != null
                           || !node.Right.Type.IsValueType || Nullable.GetUnderlyingType(node.Right.Type) != null;
            return nullable ? equal.Or(leftExpression.IsNull().And(rightExpression.IsNull())) : equal;
        }

        private TypeUsage BooleanType()
            => TypeUsage.CreateDefaultTypeUsage(_workspace.GetItems<PrimitiveType>(DataSpace.SSpace).First(t => t.PrimitiveTypeKind == PrimitiveTypeKind.Boolean));
    }

    /// <summary>Fills the filter parameters of each command from the context that runs it.</summary>
    internal class DynamicFilterCommandInterceptor : IDbCommandInterceptor
    {
        private const string Prefix = "DynamicFilterParam_";

        public void ReaderExecuting(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext) => SetParameters(command, interceptionContext);
        public void ScalarExecuting(DbCommand command, DbCommandInterceptionContext<object> interceptionContext) => SetParameters(command, interceptionContext);
        public void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext<int> interceptionContext) => SetParameters(command, interceptionContext);
        public void ReaderExecuted(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext) { }
        public void ScalarExecuted(DbCommand command, DbCommandInterceptionContext<object> interceptionContext) { }
        public void NonQueryExecuted(DbCommand command, DbCommandInterceptionContext<int> interceptionContext) { }

        private static void SetParameters(DbCommand command, DbInterceptionContext interceptionContext)
        {
            var context = interceptionContext.DbContexts.FirstOrDefault();
            foreach (DbParameter parameter in command.Parameters)
            {
                var name = parameter.ParameterName.TrimStart('@', ':', '?', '$');
                if (!name.StartsWith(Prefix)) continue;
                var rest = name.Substring(Prefix.Length);
                var separator = rest.IndexOf('_');
                if (separator < 0 || !int.TryParse(rest.Substring(0, separator), out var id)) continue;
                var parameterName = rest.Substring(separator + 1);
                var filter = DynamicFilterExtensions.Definitions.FirstOrDefault(f => f.Id == id);
                if (filter == null) continue;

                object value;
                if (name == filter.DisabledParameterName)
                    value = DynamicFilterExtensions.IsDisabled(context, filter.FilterName) ? (object)true : null;
                else
                    value = DynamicFilterExtensions.GetFilterParameterValue(context, filter.FilterName, parameterName);
                parameter.Value = value ?? DBNull.Value;
            }
        }
    }
}
