using System;
using System.Runtime.InteropServices;

namespace DorriVia
{
    /// <summary>
    /// Facilitates logging through the native tracing library.
    /// A message is written only when the logger is active for its level.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Levels rise with severity from -1 to 3, and the same integer is passed to both
        /// IsLoggerActive and DTrace, so reordering these changes what gets filtered.
        /// </summary>
        private const int VERBOSE = -1;   // VERBOSE Output Debugging messages
        private const int INFO = 0;           // INFO Output informational messages
        private const int WARNING = 1;       // WARNING Output warning messages
        private const int ERROR = 2;        // ERROR Output error messages
        private const int FATAL = 3;       // FATAL Only output fatal error messages

        /// <summary>
        /// The path is relative, so the library is found under a Win32 folder beside the working
        /// directory; CharSet.Unicode marshals the message as UTF-16.
        /// </summary>
        [DllImport(@".\Win32\UtilityWrapper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, EntryPoint = "DTrace")]
        private static extern void DTrace(int level, string szMsg);

        /// <summary>
        /// The native side returns a one-byte boolean, so I1 marshalling is needed; the default
        /// four-byte BOOL would read extra bytes.
        /// </summary>
        [DllImport(@".\Win32\UtilityWrapper.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool IsLoggerActive(int level);

        /// <summary>
        /// Stays empty until SetName is called, so earlier messages carry only a leading ": "
        /// prefix.
        /// </summary>
        private static string _loggerName = "";

        private static void WriteLine(int level, string message)
        {
            // The check comes first so that formatting and the native call are skipped for
            // inactive levels.
            if (IsLoggerActive(level))
            {
                // Example: name "EdgeNativeHost" and message "closed" give "EdgeNativeHost:
                // closed".
                message = String.Format("{0}: {1}", _loggerName, message);
                DTrace(level, message);
            }
        }

        public static void SetName(string loggerName)
        {
            _loggerName = loggerName;
        }

        /// <summary>
        /// This function is used to Log level VERBOSE messages
        /// </summary>
        /// <param name="message">The message to be logged</param>
        public static void Verbose(string message)
        {
            WriteLine(VERBOSE, message);
        }

        /// <summary>
        /// This function is used to Log level INFO messages
        /// </summary>
        /// <param name="message">The message to be logged</param>
        public static void Info(string message)
        {
            WriteLine(INFO, message);
        }

        /// <summary>
        /// This function is used to Log level WARNING messages
        /// </summary>
        /// <param name="message">The message to be logged</param>
        public static void Warning(string message)
        {
            WriteLine(WARNING, message);
        }

        /// <summary>
        /// This function is used to Log level ERROR messages
        /// </summary>
        /// <param name="message">The message to be logged</param>
        public static void Error(string message)
        {
            WriteLine(ERROR, message);
        }

        /// <summary>
        /// This function is used to Log level FATAL messages
        /// </summary>
        /// <param name="message">The message to be logged</param>
        public static void Fatal(string message)
        {
            WriteLine(FATAL, message);
        }
    }
}
