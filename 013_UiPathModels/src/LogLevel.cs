/*
 * Log levels that JsonFormatterTraceListener.SetTraceFilter maps onto trace event filters.
 */
namespace UiPath.Models
{
    public enum LogLevel
    {
        Verbose,
        Trace,
        Information,
        Warning,
        Error,
        Critical,
        Off,
        Fatal,
        Warn,
        Info
    }
}
