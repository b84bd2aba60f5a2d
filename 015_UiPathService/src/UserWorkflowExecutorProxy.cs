/*
 * Sets the executor path and its argument string for a workflow executor proxy, and supplies the
 * session logon timeout.
 */
using System;
using System.Diagnostics;
using UiPath.Robot.Core;
using UiPath.Service.Core;
using UiPath.Service.Settings;
using UiPath.Shared;

namespace UiPath.Service
{
    internal class UserWorkflowExecutorProxy : ExecutorProxy
    {
        public UserWorkflowExecutorProxy(IMessageDispatcher dispatcher, IRobotSettings settings, Guid id) : base(dispatcher, id)
        {
            Executable = UiPath.Robot.Core.Utils.ExecutorPath;
            // The arguments are the proxy id, the internal trace level, then two literal
            // underscores.
            Arguments = $"{Id} {settings.GetInternalTraceLevel()} _ _";
        }

        /// <summary>
        /// Reads seconds from UIPATH_SESSION_TIMEOUT, so "120" gives two minutes. Unset, empty or
        /// unparsable values such as "-5" give 60 seconds.
        /// </summary>
        protected static TimeSpan GetLogonTimeout()
        {
            try
            {
                var timeout = Environment.GetEnvironmentVariable("UIPATH_SESSION_TIMEOUT");
                if (!timeout.IsNullOrEmpty())
                {
                    return TimeSpan.FromSeconds(uint.Parse(timeout));
                }
            }
            catch (Exception e)
            {
                e.Trace();
            }
            return TimeSpan.FromSeconds(60);
        }
    }
}
