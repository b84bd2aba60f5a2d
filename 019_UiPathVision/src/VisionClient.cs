/*
 * Creates the engine the options ask for, then runs it on the decoded bitmap and disposes both the
 * engine and the bitmap afterwards.
 */
using System;
using System.Diagnostics;
using UiPath.Vision.Core.OCR;
using UiPath.Vision.OCR;
using UiPath.Vision.OCR.Engine;

namespace UiPath.Vision
{
    /// <summary>
    /// Runs OCR in this process with the engine the options name.
    /// </summary>
    public static class VisionClient
    {
        public static OCRResultCode Scrape(OCRInput input, OCROptions options, out OCROutput output)
        {
            // Set first because an out parameter must be assigned on the early return below, where
            // it stays null.
            output = null;
            Core.Shared.OCR.Engine.IEngine engine;
            try
            {
                engine = options.CreateEngine();
            }
            catch (Exception ex)
            {
                // Any exception from creating the engine is traced and turned into
                // EngineNotAvailable instead of being thrown.
                Trace.TraceError("Error creating OCR engine {0}: {1}", options.Engine, ex);
                return OCRResultCode.EngineNotAvailable;
            }

            using (engine)
            using (var image = input.GetBitmap())
            {
                return engine.Process(image, options, out output);
            }
        }
    }
}
