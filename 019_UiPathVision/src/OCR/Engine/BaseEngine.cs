using System;
using System.Drawing;
using UiPath.Vision.Core.Shared.OCR.Engine;
using UiPath.Vision.OCR.Preprocess;

namespace UiPath.Vision.OCR.Engine
{
    /// <summary>
    /// One recognition runs Initialize, Preprocess, Recognize and Postprocess in turn and stops at the
    /// first step that does not succeed; Release runs in every case.
    /// </summary>
    abstract class BaseEngine : IEngine
    {
        protected Bitmap WorkingImage { get; set; }

        protected OCROptions Options { get; private set; }

        protected OCROutput Output { get; private set; }

        public OCRResultCode Process(Bitmap image, OCROptions options, out OCROutput output)
        {
            Options = options;
            Output = new OCROutput();
            // The engine works on its own copy, so steps may replace or dispose it.
            WorkingImage = image == null ? null : new Bitmap(image);

            try
            {
                var resultCode = Initialize();
                if (OCRResultCode.Success.Equals(resultCode)) resultCode = Preprocess();
                if (OCRResultCode.Success.Equals(resultCode)) resultCode = Recognize();
                if (OCRResultCode.Success.Equals(resultCode)) resultCode = Postprocess();
                return resultCode;
            }
            finally
            {
                Release();
                WorkingImage?.Dispose();
                WorkingImage = null;
                output = Output;
            }
        }

        protected virtual OCRResultCode Initialize()
        {
            return WorkingImage == null || WorkingImage.Width == 0 || WorkingImage.Height == 0
                ? OCRResultCode.InvalidImage
                : OCRResultCode.Success;
        }

        /// <summary>
        /// Enlarges the image by Options.Scale; engines divide the boxes they find by the same factor.
        /// </summary>
        protected virtual OCRResultCode Preprocess()
        {
            if (Options.Scale.HasValue)
            {
                var processor = ImageProcessorProvider.Default.GetProcessor();
                processor.Attach(WorkingImage);
                processor.Apply(new ScaleAlgorithm(Options.Scale.Value));
                WorkingImage = processor.Detach();
            }

            return OCRResultCode.Success;
        }

        protected abstract OCRResultCode Recognize();

        protected virtual OCRResultCode Postprocess()
        {
            return OCRResultCode.Success;
        }

        protected virtual OCRResultCode Release()
        {
            return OCRResultCode.Success;
        }

        public abstract bool IsAvailable();

        public abstract string[] GetLanguages();

        public virtual void Dispose()
        {
        }
    }
}
