/*
 * Helpers that trace an exception as an error and test strings for blankness.
 */
using System;

namespace UiPath.Core
{
    internal static class Utils
    {
        public static void Trace(Exception ex) => System.Diagnostics.Trace.TraceError(ex.ToString());

        public static bool IsNullOrWhiteSpace(string value) => string.IsNullOrWhiteSpace(value);
    }
}
