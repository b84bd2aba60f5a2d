using System;
using UiPath.Vision.OCR;
using UiPath.Vision.OCR.Engine;

namespace UiPath.Vision.Engines
{
    /// <summary>
    /// Tesseract run locally through Emgu CV: the GoogleEngine.
    /// </summary>
    internal sealed class TesseractLegacyEngine : GoogleEngine
    {
    }

    // The two cloud engines need their online services, which cannot be reached here: creating one
    // fails, so EngineProvider reports it unavailable and a Scrape with it returns EngineNotAvailable.

    internal sealed class GoogleCloudEngine : CloudEngine
    {
        public GoogleCloudEngine()
        {
            throw new NotSupportedException("The Google Cloud Vision service is not available.");
        }

        protected override OCRResultCode Recognize() => OCRResultCode.EngineNotAvailable;

        public override string[] GetLanguages() => new string[0];
    }

    internal sealed class MicrosoftAzureComputerVisionEngine : CloudEngine
    {
        public MicrosoftAzureComputerVisionEngine()
        {
            throw new NotSupportedException("The Microsoft Azure Computer Vision service is not available.");
        }

        protected override OCRResultCode Recognize() => OCRResultCode.EngineNotAvailable;

        public override string[] GetLanguages() => new string[0];
    }
}
