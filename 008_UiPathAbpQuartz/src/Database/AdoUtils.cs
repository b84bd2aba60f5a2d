/*
 * Runs a SQL Server script that uses GO lines as batch separators. The text is split into batches,
 * and each batch runs in order on one connection inside a single transaction, which is committed
 * only after the last batch succeeds.
 */
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace UiPath.Abp.Quartz.Database
{
    public static class AdoUtils
    {
        public static void ExecuteGoSeparatedSqlScript(string connectionString, string sql)
        {
            using (var conn = new SqlConnection(connectionString))
            {
                // Multiline makes ^ match at every line start, so "CREATE TABLE A
                // (...)\nGO\nCREATE TABLE B (...)" splits into two batches; GO is matched
                // case-insensitively.
                var commandSeparators = new Regex("^GO",
                    RegexOptions.Multiline | RegexOptions.IgnoreCase);

                var sqlCommands = commandSeparators.Split(sql);

                conn.Open();

                var transaction = conn.BeginTransaction();

                using (var cmd = conn.CreateCommand())
                {
                    cmd.Connection = conn;
                    cmd.Transaction = transaction;

                    foreach (string sqlCmd in sqlCommands)
                    {
                        // Empty pieces, such as the one Split yields before a leading GO, are
                        // skipped.
                        if (sqlCmd.Length <= 0)
                        {
                            continue;
                        }

                        cmd.CommandText = sqlCmd;
                        cmd.CommandType = CommandType.Text;
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (SqlException)
                        {
                            // A failing batch undoes every earlier batch before the exception is
                            // rethrown.
                            transaction.Rollback();
                            throw;
                        }
                    }
                }

                transaction.Commit();
            }
        }
    }
}
