/*
 * Builds T-SQL text for migration scripts by plain string formatting, without escaping. The pieces
 * are meant to be joined: a view drop is guarded by an existence check, and statements end with
 * the GO batch separator. The class also reads SQL scripts stored as embedded resources in this
 * assembly.
 */
using UiPath.Core.Resources;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UiPath.Migrations.Types;

namespace UiPath.Migrations.Clauses
{
    public static class TSql
    {
        private const string DEFAULT_NAMESPACE = "UiPath";
        private const string RESOURCES_PATH = "Migrations.Resources";

        /// <summary>
        /// Client tools recognize GO only at the start of a line, which is why it begins with a
        /// newline.
        /// </summary>
        public static readonly string Go = "\nGO ";

        public static string IfExists(bool state, string query)
        {
            // For example, IfExists(false, q) gives "IF NOT EXISTS (q)".
            return string.Format("IF{0} EXISTS ({1})", state ? "" : " NOT", query);
        }

        public static class Views
        {
            public static string Drop(View view) => string.Format("DROP VIEW {0} ", view);

            public static string Create(View viewName, string query) => string.Format("CREATE VIEW {0} AS {1}\n", viewName, query);

            /// <summary>
            /// This produces text such as "IF EXISTS (SELECT * FROM sys.views WHERE object_id =
            /// OBJECT_ID( N'v' ) ) EXEC sp_executesql N'DROP VIEW v ' \nGO ".
            /// </summary>
            public static string DropIfExists(View view) 
            {
                var result = IfExists(true, SearchForView(view));

                result += ExecuteSql(Drop(view)) + Go;

                return result;
            }
        }

        public static string SearchForView(View view)
        {
            return string.Format("SELECT * FROM sys.views WHERE object_id = OBJECT_ID( N'{0}' ) ", view);
        }

        public static string ExecuteSql(string sql)
        {
            return string.Format("EXEC sp_executesql N'{0}' ", sql);
        }

        public static string UpdateSql(string table, Dictionary<string,string> values)
        {
            // The whitespace inside this literal ends up in the SQL unchanged. Values are inserted
            // as written, so string values must bring their own quotes. For example, {A:"1",
            // B:"'x'"} on table T gives "UPDATE T SET A = 1,\nB = 'x'\nGO ".
            string query = "UPDATE {0}\r\n                              SET {1}" + Go;
            var v = string.Join(",\n", values.Select(kv => string.Format("{0} = {1}", kv.Key, kv.Value)).ToArray());
            
            return string.Format(query, table, v);
        }

        public static string GetSqlFromResouce(string migration, string filename)
        {
            // For example, ("M1", "view.sql") reads the resource
            // "UiPath.Migrations.Resources.M1.view.sql".
            return ResourceUtils.GetTextEmbeddedResource(string.Format("{0}.{1}.{2}.{3}", DEFAULT_NAMESPACE, RESOURCES_PATH, migration, filename),  Assembly.GetExecutingAssembly());
        }
    }
}
