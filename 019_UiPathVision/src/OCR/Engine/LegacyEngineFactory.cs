/*
 * Adapts options-based engine creation to IEngineFactory by delegating to the CreateEngine
 * extension.
 */
using UiPath.Vision.Core.Shared.OCR.Engine;
using UiPath.Vision.OCR;

using OCROptions = UiPath.Vision.OCR.OCROptions;

namespace UiPath.Vision.OCR.Engine
{
    internal class LegacyEngineFactory : IEngineFactory
    {
        public IEngine CreateEngine(OCROptions options) => options.CreateEngine();
    }
}
