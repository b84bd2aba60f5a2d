using System;

namespace UiPath.DiagTool.Helpers
{
    internal static class SafeEvaluator
    {
        /// <summary>
        /// Runs <paramref name="func"/> and gives its result, or the type's default (null for
        /// references) when it throws.
        /// </summary>
        public static T SafeEval<T>(Func<T> func)
        {
            try
            {
                return func();
            }
            catch
            {
                return default(T);
            }
        }
    }
}
