/*
 * Rectangle helpers used by the detectors: padding clipped to image bounds, area, edge-wise
 * approximate equality and the average of two rectangles.
 */
using System;
using System.Drawing;

namespace UiPath.NeuralNet.Extensions
{
    public static class RectangleExtensions
    {
        /// <summary>
        /// Grows every side by val and clips to 0 and to maxWidth/maxHeight. Example: (2,5,10,10)
        /// padded by 6 in a 100×100 image gives left 0, top 0, right 18 and bottom 21, so the
        /// result is (0,0,18,21).
        /// </summary>
        public static Rectangle Pad(this Rectangle rectangle, int val, int maxWidth, int maxHeight)
        {
            var left = (rectangle.X - val) <= 0 ? 0 : (rectangle.X - val);
            var top = (rectangle.Y - val) <= 0 ? 0 : (rectangle.Y - val);
            var right = (rectangle.X + rectangle.Width + val) >= maxWidth ? maxWidth : (rectangle.X + rectangle.Width + val);
            var bottom = (rectangle.Y + rectangle.Height + val) >= maxHeight ? maxHeight : (rectangle.Y + rectangle.Height + val);
            return new Rectangle
            {
                X = left,
                Y = top,
                Width = right - left,
                Height = bottom - top
            };
        }

        public static double Area(this Rectangle rectangle)
        {
            return rectangle.Width * rectangle.Height;
        }

        /// <summary>
        /// All four edges must differ by strictly less than the tolerance, so with the default of 3
        /// an offset of exactly 3 pixels is not equal.
        /// </summary>
        public static bool ApproxEqual(this Rectangle rectangle, Rectangle refRectangle, double distanceTolerance = 3)
        {
            if ((Math.Abs(rectangle.X - refRectangle.X) < distanceTolerance) &&
                 (Math.Abs(rectangle.Y - refRectangle.Y) < distanceTolerance) &&
                 (Math.Abs(rectangle.Bottom - refRectangle.Bottom) < distanceTolerance) &&
                 (Math.Abs(rectangle.Right - refRectangle.Right) < distanceTolerance))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Math.Round rounds halves to even. Example: Y values 10 and 11 give round(10.5) = 10, and
        /// heights 20 and 21 give 20.
        /// </summary>
        public static Rectangle Mean(Rectangle first, Rectangle second)
        {
            var x = Convert.ToInt32(Math.Round((first.X + second.X) / 2.0));
            var y = Convert.ToInt32(Math.Round((first.Y + second.Y) / 2.0));
            var width = Convert.ToInt32(Math.Round((first.Width + second.Width) / 2.0));
            var height = Convert.ToInt32(Math.Round((first.Height + second.Height) / 2.0));
            return new Rectangle(x, y, width, height);
        }
    }
}
