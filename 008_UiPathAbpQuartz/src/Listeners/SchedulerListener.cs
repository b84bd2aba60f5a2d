/*
 * Logs Quartz scheduler errors through a logger resolved from the container, appending the
 * exception text when there is one. Any failure while resolving or logging is swallowed, so the
 * notification never throws, and the logger is released afterwards.
 */
using System.Threading;
using System.Threading.Tasks;
using Abp.Dependency;
using Quartz;
using Quartz.Listener;

namespace UiPath.Abp.Quartz.Listeners
{
    public class SchedulerListener : SchedulerListenerSupport, ITransientDependency
    {
        public override Task SchedulerError(string msg, SchedulerException cause, CancellationToken cancellationToken = default(CancellationToken))
        {
            Castle.Core.Logging.ILogger logger = null;

            try
            {
                var errorMsg = cause == null ? $"{msg}" : $"{msg} - {cause}";

                logger = IocManager.Instance.Resolve<Castle.Core.Logging.ILogger>();

                logger?.Error(errorMsg);
            }
            catch
            {
                //ignored
            }
            finally
            {
                IocManager.Instance.Release(logger);
            }
            return Task.FromResult(0);
        }
    }
}
