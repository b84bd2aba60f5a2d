using System.Configuration;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Common.CommandTrees.ExpressionBuilder;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Infrastructure.Interception;
using System.Linq;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

namespace UiPath.EntityFramework
{
    /// <summary>
    /// Makes SQLite a provider next to SQL Server. Which one a context uses follows the
    /// providerName of its connection string ("System.Data.SQLite.EF6" or "System.Data.SQLite"
    /// for SQLite); a raw connection string follows the "Default" entry's provider.
    /// </summary>
    public class UiPathDbConfiguration : DbConfiguration
    {
        public const string SqliteProviderName = "System.Data.SQLite.EF6";

        public UiPathDbConfiguration()
        {
            var sqliteServices = (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices));
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory(SqliteProviderName, SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", sqliteServices);
            SetProviderServices(SqliteProviderName, sqliteServices);
            SetProviderFactoryResolver(new ProviderFactoryResolver());
            SetDefaultConnectionFactory(new ConnectionFactory());
            AddInterceptor(new SqliteTextCastInterceptor());
        }

        public static bool IsSqlite(string providerName) =>
            providerName == SqliteProviderName || providerName == "System.Data.SQLite";

        /// <summary>
        /// The SQLite connection gives no factory of its own.
        /// </summary>
        private class ProviderFactoryResolver : IDbProviderFactoryResolver
        {
            public DbProviderFactory ResolveProviderFactory(DbConnection connection) =>
                connection is SQLiteConnection ? SQLiteFactory.Instance : DbProviderFactories.GetFactory(connection);
        }

        /// <summary>
        /// SQLite's SQL generator writes no CAST, so a number cast to text (a number mapped to a
        /// string member) would be read back as a number: the cast is appended to '' instead.
        /// </summary>
        private class SqliteTextCastInterceptor : IDbCommandTreeInterceptor
        {
            public void TreeCreated(DbCommandTreeInterceptionContext interceptionContext)
            {
                if (interceptionContext.Result is DbQueryCommandTree tree && interceptionContext.DbContexts.Any(c => c.Database.Connection is SQLiteConnection))
                    interceptionContext.Result = new DbQueryCommandTree(tree.MetadataWorkspace, tree.DataSpace, tree.Query.Accept(new TextCastVisitor()), true, tree.UseDatabaseNullSemantics);
            }
        }

        private class TextCastVisitor : DefaultExpressionVisitor
        {
            public override DbExpression Visit(DbCastExpression expression)
            {
                var cast = base.Visit(expression);
                return (expression.ResultType.EdmType as PrimitiveType)?.PrimitiveTypeKind == PrimitiveTypeKind.String
                    && (expression.Argument.ResultType.EdmType as PrimitiveType)?.PrimitiveTypeKind != PrimitiveTypeKind.String
                    ? cast.Concat(DbExpression.FromString(string.Empty)) : cast;
            }
        }

        private class ConnectionFactory : IDbConnectionFactory
        {
            public DbConnection CreateConnection(string nameOrConnectionString) =>
                IsSqlite(ConfigurationManager.ConnectionStrings["Default"]?.ProviderName)
                    ? new SQLiteConnection(nameOrConnectionString)
                    : new SqlConnectionFactory().CreateConnection(nameOrConnectionString);
        }
    }
}
