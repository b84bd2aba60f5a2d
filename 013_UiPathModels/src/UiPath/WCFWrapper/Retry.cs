using System;
using System.Collections.Generic;
using System.Threading;

namespace UiPath.WCFWrapper
{
    public static class Retry
    {
        /// <summary>
        /// Runs action up to retryCount times, waiting retryInterval milliseconds after each
        /// failure; when every try throws, the exceptions are thrown together.
        /// </summary>
        public static T Do<T>(Func<T> action, int retryInterval, int retryCount = 3)
        {
            var exceptions = new List<Exception>();
            for (int attempt = 0; attempt < retryCount; attempt++)
            {
                try
                {
                    if (attempt > 0)
                        Thread.Sleep(retryInterval);
                    return action();
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                }
            }
            throw new AggregateException(exceptions);
        }
    }
}
