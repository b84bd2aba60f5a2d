/*
 * OCR engine that delegates recognition to a Win10EngineImpl, falling back to a ModiEngineImpl if
 * that constructor throws. Preprocess converts images deeper than 8 bits per pixel to grayscale,
 * and Recognize stores the implementation's TextInfo collection. Postprocess maps boxes back by
 * Options.Scale, keeps and shifts the boxes that overlap FilterRegion, then fills Output text,
 * confidence and TextInfo before the base postprocessing runs. Initialize, IsAvailable and
 * GetLanguages treat a null implementation as unavailable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using UiPath.Vision.OCR.Preprocess;

namespace UiPath.Vision.OCR.Engine
{
    internal class MicrosoftEngine : OnPremiseEngine
    {
        private static IMicrosoftEngine GetMicrosoftEngineImpl()
        {
            IMicrosoftEngine engineImpl = null;

            try
            {
                // The first constructor that does not throw wins. If both throw, the result is
                // null and Initialize reports MicrosoftEngineNotAvailable.
                engineImpl = new Win10EngineImpl();
                return engineImpl;
            }
            catch (Exception ex10)
            {
                Trace.TraceWarning("Error creating Microsoft 10 engine {0}", ex10.ToString());
            }

            try
            {
                engineImpl = new ModiEngineImpl();
            }
            catch (Exception exModi)
            {
                Trace.TraceWarning("Error creating Modi engine {0}", exModi.ToString());
            }

            return engineImpl;
        }

        /// <summary>
        /// Created per instance by the field initializer, before any constructor body runs.
        /// </summary>
        private IMicrosoftEngine _engineImpl = GetMicrosoftEngineImpl();
        private ICollection<TextInfo> _ocrResult;
        
        protected override OCRResultCode Initialize()
        {
            var resultCode = base.Initialize();

            if (!OCRResultCode.Success.Equals(resultCode))
            {
                return resultCode;
            }

            if (_engineImpl == null)
            {
                return OCRResultCode.MicrosoftEngineNotAvailable;
            }

            return resultCode;
        }

        protected override OCRResultCode Preprocess()
        {
            var resultCode = base.Preprocess();

            if (!OCRResultCode.Success.Equals(resultCode))
            {
                return resultCode;
            }
            
            // It looks the image is required to be grayscale indexed or colored
            if (System.Drawing.Image.GetPixelFormatSize(WorkingImage.PixelFormat) > 8)
            {
                // Images deeper than 8 bits per pixel, such as 24- or 32-bit color, go through the
                // AForge grayscale conversion; 8-bit and lower images pass unchanged.
                var processor = ImageProcessorProvider.GetProcessor(ImageEngine.AForge);
                processor.Attach(WorkingImage);
                processor.Grayscale();
                WorkingImage = processor.Detach();
            }

            return OCRResultCode.Success;
        }

        protected override OCRResultCode Recognize()
        {
            var resultCode = OCRResultCode.Success;

            try
            {
                resultCode = _engineImpl.Process(WorkingImage, Options, out _ocrResult);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error performing OCR: {0}", ex.ToString());
                // Exceptions thrown by the implementation become MicrosoftEngineProcessFailure.
                resultCode = OCRResultCode.MicrosoftEngineProcessFailure;
            }

            return resultCode;
        }

        protected override OCRResultCode Postprocess()
        {
            var resultCode = OCRResultCode.Success;

            try
            {
                // Scale results
                var ocrResult = _ocrResult;

                if (Options.Scale.HasValue && ocrResult != null)
                {
                    // Boxes are divided by the scale and truncated, so with a scale of 2.0 a box
                    // spanning 41 to 101 maps to 20 to 50.
                    double scale = Options.Scale ?? 1.0;
                    foreach (var ti in ocrResult)
                    {
                        ti.Rectangle = Rectangle.FromLTRB(
                            (int) (ti.Rectangle.Left / scale),
                            (int) (ti.Rectangle.Top / scale),
                            (int) (ti.Rectangle.Right / scale),
                            (int) (ti.Rectangle.Bottom / scale));
                    }
                }

                // Filter by region
                var filterRectangle = (Options.FilterRegion.HasValue)
                    ? Options.FilterRegion.Value
                    : Rectangle.Empty;

                if (!filterRectangle.IsEmpty)
                {
                    // A box is kept when it reaches at least 3 pixels into the region on every
                    // side. For example, with a region left edge of 100, a box whose right edge is
                    // 102 is dropped and one at 103 is kept.
                    ocrResult = ocrResult
                        .Where(ti =>
                            ti.Rectangle.Right - filterRectangle.Left >= 3 &&
                            filterRectangle.Right - ti.Rectangle.Left >= 3 &&
                            ti.Rectangle.Bottom - filterRectangle.Top >= 3 &&
                            filterRectangle.Bottom - ti.Rectangle.Top >= 3)
                        .ToList();

                    foreach (var ti in ocrResult)
                    {
                        // Kept boxes are shifted so their coordinates are relative to the region's
                        // top-left corner; their size is unchanged.
                        ti.Rectangle = new Rectangle(
                            ti.Rectangle.X - filterRectangle.X,
                            ti.Rectangle.Y - filterRectangle.Y,
                            ti.Rectangle.Width,
                            ti.Rectangle.Height);
                    }
                }

                // Format textual result
                Output.Text = OCRHelper.FormatText(ocrResult);

                // Average confidence
                var nonEmptyResult = ocrResult.Where(word => !string.IsNullOrEmpty(word.Text)).ToArray();

                // Confidence is the truncated mean over words with non-empty text, or 0 when no
                // word has text.
                Output.Confidence = nonEmptyResult.Length > 0
                    ? (int) nonEmptyResult.Average(word => word.Confidence)
                    : 0;

                // Store text info
                Output.TextInfo.Clear();
                // TextInfo is cleared and refilled from the filtered list.
                foreach (var ti in ocrResult)
                {
                    Output.TextInfo.Add(ti);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error postprocessing OCR result: {0}", ex.ToString());
                // Any error in this stage becomes MicrosoftEnginePostprocessFailure, and the base
                // postprocessing is then skipped.
                resultCode = OCRResultCode.MicrosoftEnginePostprocessFailure;
            }

            return (OCRResultCode.Success.Equals(resultCode))
                ? base.Postprocess()
                : resultCode;
        }

        protected override OCRResultCode Release()
        {
            try
            {
                 // A failed release of the implementation is only traced, so the base release
                 // still runs; a null implementation ends up here too.
                 _engineImpl.Release();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("Error releasing engine implementation: {0}", ex.ToString());
            }

            return base.Release();
        }

        #region IEngine impl

        public override bool IsAvailable()
        {
            return _engineImpl != null;
        }

        public override string[] GetLanguages()
        {
            if (_engineImpl == null)
            {
                return new string[] { };
            }

            // Languages come straight from the chosen implementation.
            return _engineImpl.GetLanguages();
        }

        #endregion
    }
}
