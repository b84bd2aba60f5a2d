/*
 * Lists the OCR engines a caller can pick, each tagged with a display name, and reads from those
 * tags whether an engine is offered in the wizard.
 */
using System.Linq;
using UiPath.Vision.OCR.Engine;

namespace UiPath.Vision.OCR
{
    public enum Engines
    {
        [EngineInfo("Default")]
        Default = 0,
        [EngineInfo("Tesseract OCR", true)]
        TesseractLegacy,
        [EngineInfo("Google Cloud Vision OCR", true)]
        Google,
        [EngineInfo("Microsoft Azure Computer Vision OCR", true)]
        MicrosoftComputerVision
    }
}

namespace UiPath.Vision.OCR.Engine
{
    internal static class EnginesExtensions
    {
        /// <summary>Read from the engine's EngineInfo attribute; an engine without one is not shown.</summary>
        internal static bool ShowInWizard(this Engines engine)
        {
            // A value with no named member, such as (Engines)7, has no field, so the result is
            // false.
            var field = typeof(Engines).GetField(engine.ToString());
            var info = field?.GetCustomAttributes(typeof(EngineInfoAttribute), false).OfType<EngineInfoAttribute>().FirstOrDefault();
            return info?.ShowInWizard ?? false;
        }
    }
}
