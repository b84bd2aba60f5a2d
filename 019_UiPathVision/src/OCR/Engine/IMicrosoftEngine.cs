using System.Collections.Generic;
using System.Drawing;

namespace UiPath.Vision.OCR.Engine
{
    /// <summary>
    /// Release must be called once the engine is no longer needed; Process returns a result code
    /// rather than throwing.
    /// </summary>
    internal interface IMicrosoftEngine
    {
        /// <summary>
        /// Perform OCR on an image
        /// </summary>
        OCRResultCode Process(Bitmap image, IOCROptions options, out ICollection<TextInfo> words);

        /// <summary>
        /// Release engine resources
        /// </summary>
        void Release();

        /// <summary>
        /// Gets languages supported by the engine
        /// </summary>
        /// <returns>Array of strings containing languages</returns>
        string[] GetLanguages();
    }
}
