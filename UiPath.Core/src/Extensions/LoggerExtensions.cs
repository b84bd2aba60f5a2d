using System;
using Castle.Core.Logging;

namespace UiPath.Core.Extensions
{
    public static class LoggerExtensions
    {
        /// <summary>
        /// Logs the exception as an error, with its message.
        /// </summary>
        public static void Error(this ILogger logger, Exception exception) => logger.Error(exception.Message, exception);
    }
}
