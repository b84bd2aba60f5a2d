/*
 * Preprocessor that holds the image as an Emgu CV 8-bit grayscale Image. It converts on Attach and
 * back to a Bitmap on Detach. Binarize and Scale replace the held image with a new one and dispose
 * the old one. Deskew and Invert throw, and the other operations do nothing because the image is
 * already gray.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.Util;
using System;

namespace UiPath.Vision.OCR.Preprocess
{
    class OpenCVPreprocessor : BaseImageProcessor, IDisposable
    {
        Image<Gray, Byte> _openCVImage = null;
        public override void Attach(System.Drawing.Bitmap image)
        {
            _openCVImage = new Image<Gray, byte>(image);
            // The caller's bitmap is disposed here, so it cannot be used after Attach.
            image.Dispose();
        }

        public override System.Drawing.Bitmap Detach()
        {
            return _openCVImage.ToBitmap();
        }

        public override void Binarize(byte threshold)
        {
            // The using block disposes the previous image once the thresholded copy exists. Pixels
            // above the threshold become 255 and the rest become 0.
            using (var img = _openCVImage)
                _openCVImage = img.ThresholdBinary(new Gray(threshold), new Gray(255.0));
        }

        public override void Deskew()
        {
            throw new NotSupportedException();
        }

        public override void Grayscale()
        {
            // Nothing to do
        }

        public override void Invert()
        {
            throw new NotSupportedException();
        }

        public override void RemoveLines()
        {
        }

        public override void Scale(double scale)
        {
            using (var img = _openCVImage)
                _openCVImage = img.Resize(scale, Inter.Cubic);
        }

        public override void Sharpen()
        { 
            // Nothing to do
        }

        public void Dispose()
        {
            if (_openCVImage != null)
            {
                _openCVImage.Dispose();
                _openCVImage = null;
            }
        }
    }
}
