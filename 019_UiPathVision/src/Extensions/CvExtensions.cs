/*
 * Adds a MinMax overload for float images that reports only the maximum value and its location,
 * taken from the first channel. If the arrays are empty, it gives 0 and the default Point.
 */
using System.Drawing;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;

namespace UiPath.Vision.Extensions
{
    internal static class CvExtensions
    {
        internal static void MinMax<TColor>(this Image<TColor, float> image, out double maxVal, out Point maxLoc) where TColor : struct, IColor
        {
            double[] minValues, maxValues;
            Point[] minLocations, maxLocations;
            image.MinMax(out minValues, out maxValues, out minLocations, out maxLocations);

            maxVal = maxValues.FirstOrDefault();
            maxLoc = maxLocations.FirstOrDefault();
        }
    }
}
