using System;
using System.Drawing;
using UiPath.Vision.OCR;

namespace UiPath.Vision.Core.Shared.OCR.Engine
{
    /// <summary>
    /// An OCR engine: Process runs one recognition; the engine can be disposed after it.
    /// </summary>
    public interface IEngine : IDisposable
    {
        OCRResultCode Process(Bitmap image, OCROptions options, out OCROutput output);

        bool IsAvailable();

        string[] GetLanguages();
    }

    public interface IEngineFactory
    {
        IEngine CreateEngine(OCROptions options);
    }
}
