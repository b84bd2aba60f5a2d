/*
 * Runs Windows 10 OCR on a System.Drawing bitmap and returns the recognized words with their pixel
 * boxes. Process can first swap in an engine for the requested language, then rejects images above
 * the engine's maximum dimension. It then blocks on InternalProcess, which encodes the bitmap into
 * an in-memory stream, decodes it to a SoftwareBitmap and recognizes it. The language step, the
 * recognition step and the result step each catch failures, and the latter two return their own
 * result codes. The engine field is shared state: Process replaces it and Release clears it.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using UiPath.Vision.OCR.Engine;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace UiPath.Vision.OCR.Engine
{
    internal class Win10EngineImpl : IMicrosoftEngine
    {
        private OcrEngine _win10OcrEngine;
        internal Win10EngineImpl()
        {
            // TryCreateFromUserProfileLanguages returns null when none of the profile languages is
            // supported.
            _win10OcrEngine = OcrEngine.TryCreateFromUserProfileLanguages();
        }

        #region IMicrosoftEngine Members

        public string[] GetLanguages()
        {
            return s_languages.Keys.ToArray();
        }

        public OCRResultCode Process(Bitmap image, IOCROptions options, out ICollection<TextInfo> words)
        {
            words = new List<TextInfo>();
            try
            {
                if (!String.IsNullOrEmpty(options.Language))
                {
                    Language language = null;
                    // A name missing from s_languages leaves language null, and any exception here
                    // is only traced, so recognition goes on with whichever engine was last set; a
                    // replaced engine stays for later calls.
                    s_languages.TryGetValue(options.Language, out language);
                    _win10OcrEngine = OcrEngine.TryCreateFromLanguage(language);
                }
            }
            catch (Exception exc)
            {
                Trace.TraceWarning("Error setting Microsoft Win10 language {0}", exc.ToString());
            }

            OcrResult result = null;
            try
            {
                if (image.Width > OcrEngine.MaxImageDimension || image.Height > OcrEngine.MaxImageDimension)
                {
                    Trace.TraceError("Microsoft Win10 engine: Input image too large: {0}x{1}", image.Width, image.Height);
                    return OCRResultCode.EngineWin10ImageTooLarge;
                }
                // GetAwaiter().GetResult() blocks this thread and rethrows the original exception,
                // which the catch below turns into a run error.
                result = InternalProcess(image).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Trace.TraceError("Error running Microsoft Win10 engine {0}", e.ToString());
                return OCRResultCode.EngineWin10RunError;
            }
            try
            {
                foreach (var line in result.Lines)
                {
                    foreach (var word in line.Words)
                    {
                        // The box edges are doubles truncated by the int casts, so a left edge of
                        // 10.7 becomes 10; the third argument is always 0.
                        words.Add(new TextInfo(
                            word.Text,
                            Rectangle.FromLTRB((int)word.BoundingRect.Left, (int)word.BoundingRect.Top, (int)word.BoundingRect.Right, (int)word.BoundingRect.Bottom),
                            0));
                    }
                }
                return OCRResultCode.Success;
            }
            catch (Exception e)
            {
                Trace.TraceError("Error processing Microsoft Win10 OCR result {0}", e.ToString());
                return OCRResultCode.EngineWin10ResultError;
            }
        }

        private async Task<OcrResult> InternalProcess(Bitmap image)
        {
            // Convert image to byte[] and write to a win10 InMemoryRandomAccessStream           
            var converter = new ImageConverter();
            // ImageConverter yields encoded image-file bytes, not a raw pixel buffer, which is
            // what lets BitmapDecoder detect the format.
            byte[] pixels = (byte[])converter.ConvertTo(image, typeof(byte[]));
            using (var ras = new InMemoryRandomAccessStream())
            {
                using (DataWriter writer = new DataWriter(ras.GetOutputStreamAt(0)))
                {
                    writer.WriteBytes(pixels);
                    // StoreAsync commits the written bytes to the stream before the decoder reads
                    // it.
                    await writer.StoreAsync();
                }
                var decoder = await BitmapDecoder.CreateAsync(ras);
                var swBitmap = await decoder.GetSoftwareBitmapAsync();
                var ocrResult = await _win10OcrEngine.RecognizeAsync(swBitmap);
                return ocrResult;

            }
        }

        public void Release()
        {
            // A later Process call that names a language creates a new engine.
            _win10OcrEngine = null;
        }

        #endregion

        /// <summary>
        /// Keyed by DisplayName, so options.Language must match a display name exactly; the table
        /// is built once per type.
        /// </summary>
        static Dictionary<string, Language> s_languages = OcrEngine.AvailableRecognizerLanguages.ToDictionary(lang => lang.DisplayName);
    }
}
