using System;

namespace UiPath.Core.Extensions
{
    public static class MaskExtensions
    {
        /// <summary>
        /// Keeps the last share of the characters (at least one) and hides the rest with '*'.
        /// </summary>
        public static string Mask(this string value, double visibleShare)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var visible = Math.Max(1, (int)Math.Round(value.Length * visibleShare));
            return new string('*', Math.Max(0, value.Length - visible)) + value.Substring(Math.Max(0, value.Length - visible));
        }
    }
}
