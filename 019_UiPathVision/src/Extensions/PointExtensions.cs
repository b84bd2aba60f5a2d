/*
 * Gives the squared Euclidean distance between two points, or the true distance when asked.
 */
using System;
using System.Drawing;

namespace UiPath.Vision.Extensions
{
    internal static class PointExtensions
    {
        /// <summary>
        /// Example: (0,0) to (3,4) returns 25, or 5 with squareRoot true.
        /// </summary>
        public static double Distance(this Point start, Point end, bool squareRoot = false)
        {
            var distance = Math.Pow(start.X - end.X, 2) + Math.Pow(start.Y - end.Y, 2);

            if (squareRoot)
            {
                return Math.Sqrt(distance);
            }

            return distance;
        }
    }
}
