using System.Drawing;
using System.Drawing.Drawing2D;

namespace UiPath.Vision.Tests
{
    /// <summary>Images drawn for the tests: text, a textured "button" and screens holding them.</summary>
    internal static class Pictures
    {
        public static Bitmap Text(string text, int width = 420, int height = 70, Color? back = null, Color? fore = null)
        {
            var bitmap = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font("DejaVu Sans", 24))
            using (var brush = new SolidBrush(fore ?? Color.Black))
            {
                g.Clear(back ?? Color.White);
                g.DrawString(text, font, brush, 10, 15);
            }
            return bitmap;
        }

        /// <summary>Five black lines, 200 px long, turned by 4 degrees on a white 300x200 image.</summary>
        public static Bitmap TiltedLines()
        {
            var bitmap = new Bitmap(300, 200);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                g.TranslateTransform(150, 100);
                g.RotateTransform(4);
                for (int y = -60; y <= 60; y += 30)
                    g.FillRectangle(Brushes.Black, -100, y, 200, 4);
            }
            return bitmap;
        }

        /// <summary>A 60x40 button with a frame, a label and a dot.</summary>
        public static Bitmap Button()
        {
            var bitmap = new Bitmap(60, 40);
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font("DejaVu Sans", 11, FontStyle.Bold))
            {
                g.Clear(Color.LightSteelBlue);
                g.DrawRectangle(Pens.DarkBlue, 0, 0, 59, 39);
                g.DrawString("OK", font, Brushes.Black, 6, 10);
                g.FillEllipse(Brushes.DarkRed, 38, 12, 14, 14);
            }
            return bitmap;
        }

        /// <summary>A light screen with the given images drawn at the given places (and sizes).</summary>
        public static Bitmap Screen(int width, int height, params (Image image, Rectangle place)[] items)
        {
            var bitmap = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.WhiteSmoke);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                foreach (var (image, place) in items)
                    g.DrawImage(image, place);
            }
            return bitmap;
        }
    }
}
