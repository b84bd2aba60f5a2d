// Stand-in for Mirabeau.MsSql.Library: SqlGenerator turns a command with SqlParameters into one
// SQL Server script that declares and sets each parameter as a literal, then runs the statement
// (or executes the stored procedure with the parameters).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;


namespace Mirabeau.MsSql.Library
{
    public class SqlGenerator
    {
        public string CreateExecutableSqlStatement(string query, CommandType commandType, IEnumerable<SqlParameter> sqlParameters)
        {
            var parameters = (sqlParameters ?? Enumerable.Empty<SqlParameter>()).ToList();
            var sql = new StringBuilder();
            foreach (var parameter in parameters)
            {
                var name = ParameterName(parameter);
                sql.AppendLine($"DECLARE {name} {SqlTypeName(parameter)}");
                sql.AppendLine($"SET {name} = {Literal(parameter.Value)}");
                sql.AppendLine();
            }

            if (commandType == CommandType.StoredProcedure)
                sql.Append("EXEC ").Append(query).Append(' ').Append(string.Join(", ", parameters.Select(p => $"{ParameterName(p)} = {ParameterName(p)}")));
            else
                sql.Append(query);
            return sql.ToString();
        }

        public string CreateExecutableSqlStatement(SqlCommand sqlCommand)
            => CreateExecutableSqlStatement(sqlCommand.CommandText, sqlCommand.CommandType, sqlCommand.Parameters.Cast<SqlParameter>());

        private static string ParameterName(SqlParameter parameter)
            => parameter.ParameterName.StartsWith("@") ? parameter.ParameterName : "@" + parameter.ParameterName;

        private static string SqlTypeName(SqlParameter parameter)
        {
            switch (parameter.SqlDbType)
            {
                case SqlDbType.NVarChar: return parameter.Size > 0 && parameter.Size <= 4000 ? $"nvarchar({parameter.Size})" : "nvarchar(max)";
                case SqlDbType.VarChar: return parameter.Size > 0 && parameter.Size <= 8000 ? $"varchar({parameter.Size})" : "varchar(max)";
                case SqlDbType.NChar: return $"nchar({Math.Max(parameter.Size, 1)})";
                case SqlDbType.Char: return $"char({Math.Max(parameter.Size, 1)})";
                case SqlDbType.VarBinary: return "varbinary(max)";
                case SqlDbType.Decimal: return $"decimal({(parameter.Precision == 0 ? 18 : parameter.Precision)},{parameter.Scale})";
                case SqlDbType.UniqueIdentifier: return "uniqueidentifier";
                default: return parameter.SqlDbType.ToString().ToLowerInvariant();
            }
        }

        private static string Literal(object value)
        {
            switch (value)
            {
                case null:
                case DBNull _: return "NULL";
                case string s: return "N'" + s.Replace("'", "''") + "'";
                case bool b: return b ? "1" : "0";
                case DateTime d: return "'" + d.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
                case DateTimeOffset o: return "'" + o.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture) + "'";
                case Guid g: return "'" + g.ToString("D") + "'";
                case byte[] bytes: return "0x" + BitConverter.ToString(bytes).Replace("-", "");
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return "N'" + value.ToString().Replace("'", "''") + "'";
            }
        }
    }
}
