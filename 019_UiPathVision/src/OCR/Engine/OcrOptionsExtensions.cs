/*
 * Builds the engine object for the engine kind in the options, logging and rethrowing constructor
 * failures.
 */
using System;

using NLog;

using UiPath.Vision.Engines;
using UiPath.Vision.Core.Shared.OCR.Engine;

namespace UiPath.Vision.OCR.Engine
{
    internal static class OCROptionsExtensions
    {
        internal static IEngine? CreateEngine(this OCROptions options, string? engineImplClass = null)
        {
            try
            {
                // Only the three listed kinds are built; any other value, Default included, leaves
                // the switch and throws InvalidOperationException.
                switch (options.Engine)
                {
                    case Engines.TesseractLegacy:
                        return new TesseractLegacyEngine();
                    case Engines.Google:
                        return new GoogleCloudEngine();
                    case Engines.MicrosoftComputerVision:
                        return new MicrosoftAzureComputerVisionEngine();
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Fatal(e, $"Error creating engine {options.Engine}.");
                // Rethrowing keeps the original exception for callers such as the availability
                // probe.
                throw;
            }

            throw new InvalidOperationException();
        }
    }
}
