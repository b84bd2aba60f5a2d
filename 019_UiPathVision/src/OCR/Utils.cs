using System;

namespace UiPath.Vision.OCR
{
    internal static class Utils
    {
        /// <summary>
        /// Relative comparison: the difference divided by the larger value must not exceed epsilon.
        /// Infinity and NaN match only by exact equality.
        /// </summary>
        public static bool IsApproximatelyEqual(double value1, double value2, double epsilon = 0.000001)
        {
            if (value1.Equals(value2))
            {
                return true;
            }

            if (Double.IsInfinity(value1) || Double.IsNaN(value1))
            {
                return value1.Equals(value2);
            }

            if (Double.IsInfinity(value2) || Double.IsNaN(value2))
            {
                return value1.Equals(value2);
            }

            // When the larger value is zero the other is negative, so the smaller one becomes the
            // divisor; the divisor's magnitude is used so the ratio is never negative.
            var max = Math.Max(value1, value2);
            if (max.Equals(0))
            {
                max = Math.Min(value1, value2);
            }
            return Math.Abs(value1 - value2) / Math.Abs(max) <= epsilon;
        }
    }
}
