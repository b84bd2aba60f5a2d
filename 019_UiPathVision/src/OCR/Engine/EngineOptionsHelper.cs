using Newtonsoft.Json;

namespace UiPath.Vision.OCR.Engine
{
    /// <summary>
    /// Engine-specific settings travel in OCROptions.EngineOptions as JSON.
    /// </summary>
    internal static class EngineOptionsHelper
    {
        internal static T Deserialize<T>(string engineOptions)
        {
            return JsonConvert.DeserializeObject<T>(engineOptions);
        }
    }

    /// <summary>
    /// Tesseract settings: the characters it may or may not return, and whether to invert the image
    /// first (light text on a dark background).
    /// </summary>
    internal class GoogleOptions
    {
        public string AllowedCharacters { get; set; }

        public string DeniedCharacters { get; set; }

        public bool Invert { get; set; }
    }
}
