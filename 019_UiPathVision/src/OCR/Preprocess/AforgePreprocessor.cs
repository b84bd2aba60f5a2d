using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace UiPath.Vision.OCR.Preprocess
{
    /// <summary>
    /// The default processor: whole-image filters on the attached bitmap, each replacing it with its
    /// result.
    /// </summary>
    internal class AforgePreprocessor : BaseImageProcessor
    {
        public override void Binarize(byte threshold)
        {
            using (var gray = new Image<Gray, byte>(Image))
            using (var result = gray.ThresholdBinary(new Gray(threshold - 1), new Gray(255)))
                Replace(result.ToBitmap());
        }

        /// <summary>Straightens text lines on the gray image, as the legacy processor does.</summary>
        public override void Deskew()
        {
            Grayscale();
            var legacy = new LegacyPreprocessor();
            legacy.Attach(Image);
            legacy.Deskew();
            Image = legacy.Detach();
        }

        /// <summary>Gives an 8-bit gray image.</summary>
        public override void Grayscale()
        {
            using (var gray = new Image<Gray, byte>(Image))
                Replace(gray.ToBitmap());
        }

        public override void Invert()
        {
            using (var color = new Image<Bgr, byte>(Image))
            using (var result = color.Not())
                Replace(result.ToBitmap());
        }

        /// <summary>
        /// Whitens the ruled lines of the gray image: dark runs across or down it at least half its
        /// width or height long.
        /// </summary>
        public override void RemoveLines()
        {
            Filter((p, w, h) =>
            {
                var line = new bool[p.Length];
                for (int y = 0; y < h; y++) MarkRuns(p, line, y * w, 1, w);
                for (int x = 0; x < w; x++) MarkRuns(p, line, x, w, h);
                return p.Select((v, i) => line[i] ? (byte)255 : v).ToArray();
            });
        }

        private static void MarkRuns(byte[] p, bool[] line, int start, int step, int count)
        {
            for (int i = 0, run = 0; i <= count; i++)
            {
                if (i < count && p[start + i * step] < 128) { run++; continue; }
                if (run >= count / 2)
                    for (int j = i - run; j < i; j++) line[start + j * step] = true;
                run = 0;
            }
        }

        public override void Scale(double scaleValue)
        {
            using (var color = new Image<Bgr, byte>(Image))
            using (var result = color.Resize(scaleValue, Inter.Cubic))
                Replace(result.ToBitmap());
        }

        /// <summary>Sharpens the gray image with the kernel 0 -1 0 / -1 5 -1 / 0 -1 0; the border stays.</summary>
        public override void Sharpen()
        {
            Filter((p, w, h) =>
            {
                var result = (byte[])p.Clone();
                for (int y = 1; y < h - 1; y++)
                    for (int x = 1, i = y * w + 1; x < w - 1; x++, i++)
                        result[i] = (byte)Math.Max(0, Math.Min(255, 5 * p[i] - p[i - 1] - p[i + 1] - p[i - w] - p[i + w]));
                return result;
            });
        }

        /// <summary>Makes the image gray and replaces its pixels (row by row, unpadded) with the filter's.</summary>
        private void Filter(Func<byte[], int, int, byte[]> filter)
        {
            Grayscale();
            int w = Image.Width, h = Image.Height;
            var data = Image.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, Image.PixelFormat);
            var p = new byte[w * h];
            for (int y = 0; y < h; y++) Marshal.Copy(data.Scan0 + y * data.Stride, p, y * w, w);
            p = filter(p, w, h);
            for (int y = 0; y < h; y++) Marshal.Copy(p, y * w, data.Scan0 + y * data.Stride, w);
            Image.UnlockBits(data);
        }

        private void Replace(System.Drawing.Bitmap result)
        {
            Image.Dispose();
            Image = result;
        }
    }
}
