/*
 * Base for engines that send the image elsewhere. Preprocess encodes the working image as PNG
 * bytes into ImagePng for a subclass's Recognize to use. Release drops those bytes. Every such
 * engine reports itself available.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Drawing.Imaging;

namespace UiPath.Vision.OCR.Engine
{
    abstract class CloudEngine : BaseEngine
    {
        /// <summary>
        /// Set only by Preprocess, and cleared to null again by Release.
        /// </summary>
        protected byte[] ImagePng { get; private set; }

        protected override OCRResultCode Release()
        {
            ImagePng = null;
            return OCRResultCode.Succeeded;
        }

        public override bool IsAvailable()
        {
            return true;
        }

        protected override OCRResultCode Preprocess()
        {
            try {
                using (var memStream = new MemoryStream())
                {
                    WorkingImage.Save(memStream, ImageFormat.Png);
                    ImagePng = memStream.ToArray();
                    memStream.Close();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Invalid image provided {0}", ex.ToString());
            }

            // The caught exception is only logged. The result code depends only on whether
            // ImagePng holds bytes when the encode step ends.
            if(ImagePng != null)
                return OCRResultCode.Succeeded;

            return OCRResultCode.ImageAnalysisFailed;
 
        }

        protected override OCRResultCode Postprocess()
        {
            return OCRResultCode.Succeeded;
        }

        protected abstract override OCRResultCode Recognize();

        public abstract override string[] GetLanguages();
    }
}
