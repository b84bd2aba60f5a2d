using System;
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

        public override void Deskew()
        {
            throw new NotSupportedException();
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

        public override void RemoveLines()
        {
            throw new NotSupportedException();
        }

        public override void Scale(double scaleValue)
        {
            using (var color = new Image<Bgr, byte>(Image))
            using (var result = color.Resize(scaleValue, Inter.Cubic))
                Replace(result.ToBitmap());
        }

        public override void Sharpen()
        {
            throw new NotSupportedException();
        }

        private void Replace(System.Drawing.Bitmap result)
        {
            Image.Dispose();
            Image = result;
        }
    }
}
