/*
 * Prefixes each SQL command that Entity Framework sends with a comment naming the first caller on
 * the stack whose module name contains "UiPath". The three Executing hooks, for non-query, reader
 * and scalar commands, all pass the command to DecorateCommand before it runs. The three Executed
 * hooks do nothing.
 */
using System.Data.Common;
using System.Data.Entity.Infrastructure.Interception;
using System.Diagnostics;
using System.Reflection;

namespace UiPath.Interceptors
{
    internal class UiPathDbCommandInterceptor : IDbCommandInterceptor
    {
        public static bool TryGetUiPathFrame(out StackFrame sf)
        {
            sf = null;
            // Passing true captures file names and line numbers. These come only from available
            // symbol files; without them the file name is null and the line is 0.
            StackTrace t = new StackTrace(true);

            // skip the first 3 frames (TryGetUiPathFrame, DecorateCommand and the Executing handler)
            for (int i = 3; i < t.FrameCount; i++)
            {
                StackFrame f = t.GetFrame(i);
                // The match is a case-sensitive substring test on the module's file name, so for
                // example UiPath.Core.dll matches.
                if (f.GetMethod().Module.Name.Contains("UiPath"))
                {
                    sf = f;
                    return true;
                }
            }

            return false;
        }

        private void DecorateCommand(DbCommand command)
        {
            try
            {
                StackFrame sf;
                if (TryGetUiPathFrame(out sf))
                {
                    MethodBase m = sf.GetMethod();

                    //This comment can help to find queries that contributes for performence problems.
                    command.CommandText = string.Format("/* {0}.{1} {2}:{3} */ {4}",
                                                        m.DeclaringType.Name, m.Name,
                                                        sf.GetFileName(), sf.GetFileLineNumber(),
                                                        command.CommandText);
                }
            }
            // wrap in try...catch, since you never know when a stack frame might be huge
            catch { }
        }

        /// <summary>
        /// This hook and the other Executed hooks stay empty because the text is changed only
        /// before the command runs.
        /// </summary>
        public void NonQueryExecuted(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)
        {
            
        }

        public void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)
        {
            DecorateCommand(command);
        }

        public void ReaderExecuted(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext)
        {
            
        }

        public void ReaderExecuting(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext)
        {
            DecorateCommand(command);
        }

        public void ScalarExecuted(DbCommand command, DbCommandInterceptionContext<object> interceptionContext)
        {
            
        }

        public void ScalarExecuting(DbCommand command, DbCommandInterceptionContext<object> interceptionContext)
        {
            DecorateCommand(command);
        }
    }
}
