using System.Drawing;
using System.Runtime.Serialization;

namespace UiPath.Vision.OCR
{
    public interface IOCROptions
    {
        string Language { get; }
    }

    /// <summary>
    /// What to recognize and how; sent to the host process with each Scrape call.
    /// </summary>
    [DataContract]
    public class OCROptions : IOCROptions
    {
        [DataMember]
        public Engines Engine { get; set; }

        /// <summary>Engine language name; empty means the engine's default.</summary>
        [DataMember]
        public string Language { get; set; }

        /// <summary>Engine-specific settings as JSON, e.g. GoogleOptions for Tesseract.</summary>
        [DataMember]
        public string EngineOptions { get; set; }

        /// <summary>Also report each word with its box and confidence.</summary>
        [DataMember]
        public bool ExtractWords { get; set; }

        /// <summary>Factor the image is enlarged by before recognition; boxes are reported in original pixels.</summary>
        [DataMember]
        public double? Scale { get; set; }

        [DataMember]
        public Rectangle? FilterRegion { get; set; }

        public static OCROptions Create(Engines engine)
        {
            return new OCROptions { Engine = engine };
        }
    }
}
