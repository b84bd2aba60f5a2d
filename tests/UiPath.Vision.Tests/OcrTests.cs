/*
 * Runs the OCR client on text images drawn by Pictures and checks the recognised text, the
 * per-word boxes, the engine options, and the result codes for engines or languages that cannot be
 * used. Scrape asserts a Success result code and hands back the output, so each test builds on a
 * successful read. As in the detector tests, the work runs on a pool thread so the xUnit Timeout
 * applies.
 */
using System.Drawing;
using System.Linq;
using UiPath.Vision.Core.OCR;
using UiPath.Vision.OCR;
using UiPath.Vision.OCR.Engine;
using System.Threading.Tasks;
using Xunit;
using OCREngines = UiPath.Vision.OCR.Engines;

namespace UiPath.Vision.Tests
{
    public class OcrTests
    {
        private static OCROutput Scrape(Bitmap image, OCROptions options)
        {
            Assert.Equal(OCRResultCode.Success, VisionClient.Scrape(new OCRInput(image), options, out var output));
            return output;
        }

        [Fact(Timeout = 60000)]
        public async Task TesseractReadsWordsWithBoxesInOriginalPixelsAtAnyScale()
        {
            await Task.Run(() =>
            {
                using (var image = Pictures.Text("Hello Vision 42"))
                {
                    // ExtractWords makes the output carry per-word entries in TextInfo as well as
                    // the full text.
                    var options = new OCROptions { Engine = OCREngines.TesseractLegacy, ExtractWords = true };
                    var plain = Scrape(image, options);
                    Assert.Equal("Hello Vision 42", plain.Text.Trim());
                    Assert.Equal(new[] { "Hello", "Vision", "42" }, plain.TextInfo.Select(w => w.Text));
                    Assert.InRange(plain.Confidence, 60, 100);

                    // The same options object is reused, now with Scale set to 2.
                    options.Scale = 2;
                    var scaled = Scrape(image, options);
                    Assert.Equal(plain.TextInfo.Select(w => w.Text), scaled.TextInfo.Select(w => w.Text));
                    // Each word's left and right edges stay within 3 px of the unscaled read, so
                    // boxes are reported in the original image's pixels rather than the scaled
                    // ones.
                    for (int i = 0; i < plain.TextInfo.Count; i++)
                    {
                        Assert.InRange(scaled.TextInfo[i].Rectangle.X - plain.TextInfo[i].Rectangle.X, -3, 3);
                        Assert.InRange(scaled.TextInfo[i].Rectangle.Right - plain.TextInfo[i].Rectangle.Right, -3, 3);
                    }
                }
            });
        }

        [Fact(Timeout = 60000)]
        public async Task EngineOptionsLimitCharactersAndInvertLightTextOnDark()
        {
            await Task.Run(() =>
            {
                using (var image = Pictures.Text("Hello 42"))
                using (var dark = Pictures.Text("Hello 42", back: Color.Black, fore: Color.White))
                {
                    // EngineOptions is a JSON string; limiting the allowed characters to digits
                    // leaves no letters in the text.
                    var digits = new OCROptions { Engine = OCREngines.TesseractLegacy, EngineOptions = "{\"AllowedCharacters\":\"0123456789\"}" };
                    Assert.DoesNotContain(Scrape(image, digits).Text, c => char.IsLetter(c));

                    var invert = new OCROptions { Engine = OCREngines.TesseractLegacy, EngineOptions = "{\"Invert\":true}" };
                    // With Invert set, the white-on-black image reads as the same words as the
                    // dark-on-light one.
                    Assert.Equal("Hello 42", Scrape(dark, invert).Text.Trim());
                }
            });
        }

        [Fact(Timeout = 60000)]
        public async Task OnlyTesseractIsAvailableHereAndCloudEnginesReportSo()
        {
            await Task.Run(() =>
            {
                // TesseractLegacy is the only engine reported as available, and it lists "eng"
                // among its languages.
                Assert.Equal(new[] { OCREngines.TesseractLegacy }, EngineProvider.GetAvailableEngines());
                Assert.Contains("eng", OCREngines.TesseractLegacy.GetLanguages());
                Assert.Empty(OCREngines.Google.GetLanguages());

                using (var image = Pictures.Text("Hi"))
                {
                    // An engine that is not available gives a result code instead of throwing, and
                    // an unknown language code gives a loader failure code.
                    Assert.Equal(OCRResultCode.EngineNotAvailable, VisionClient.Scrape(new OCRInput(image), OCROptions.Create(OCREngines.MicrosoftComputerVision), out _));
                    Assert.Equal(OCRResultCode.TesseractEngineLoaderFailure,
                        VisionClient.Scrape(new OCRInput(image), new OCROptions { Engine = OCREngines.TesseractLegacy, Language = "xyz" }, out _));
                }
            });
        }
    }
}
