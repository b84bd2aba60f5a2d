/*
 * Runs Tesseract through the Emgu.CV wrapper, reading trained data from a tessdata folder beside
 * the assembly. Initialize loads the engine for Options.Language, falling back to "eng".
 * Preprocess applies the allow and deny lists and optional inversion from GoogleOptions
 * deserialized out of Options.EngineOptions. Recognize sets Output.Text and an average confidence
 * and, with ExtractWords, groups characters into word boxes mapped back by Options.Scale. Release
 * disposes the native engine.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Emgu.CV;
using Emgu.CV.OCR;
using Emgu.CV.Structure;
using System.Diagnostics;
using UiPath.Vision.OCR.Preprocess;

namespace UiPath.Vision.OCR.Engine
{
    internal class GoogleEngine : OnPremiseEngine, IDisposable
    {
        private static readonly string s_tessdataPath;
        private Tesseract _engine;

        static GoogleEngine()
        {
            // The path starts empty, so a failure to resolve the assembly location is only traced
            // and does not break the type initializer.
            s_tessdataPath = string.Empty;

            try
            {
                s_tessdataPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "tessdata");
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error loading Tesseract engine {0}", ex.ToString());
            }
        }

        protected override OCRResultCode Initialize()
        {
            var resultCode = base.Initialize();

            if (!OCRResultCode.Success.Equals(resultCode))
            {
                return resultCode;
            }

            try
            {
                // A null or empty language uses the "eng" trained data.
                var language = string.IsNullOrEmpty(Options.Language)
                    ? "eng"
                    : Options.Language;

                // Any exception while building the engine becomes TesseractEngineLoaderFailure,
                // and _engine stays null.
                _engine = new Tesseract(s_tessdataPath, language, OcrEngineMode.Default);
            }
            catch (Exception ex) 
            {
                Trace.TraceError("Error initializing Tesseract engine {0}", ex.ToString());
                resultCode = OCRResultCode.TesseractEngineLoaderFailure;
            }
            
            return resultCode;
        }

        protected override OCRResultCode Preprocess()
        {
            try
            {
                if (!string.IsNullOrEmpty(Options.EngineOptions))
                {
                    var googleOptions = EngineOptionsHelper.Deserialize<GoogleOptions>(Options.EngineOptions);
                    
                    // Null allow or deny lists are passed as empty strings.
                    _engine.SetVariable("tessedit_char_whitelist", googleOptions.AllowedCharacters ?? string.Empty);
                    _engine.SetVariable("tessedit_char_blacklist", googleOptions.DeniedCharacters ?? string.Empty);

                    if (googleOptions.Invert)
                    {
                        // Inversion goes through the AForge processor, which takes WorkingImage
                        // and hands back the inverted image that replaces it.
                        var processor = ImageProcessorProvider.GetProcessor(ImageEngine.AForge);
                        processor.Attach(WorkingImage);
                        processor.Invert();
                        WorkingImage = processor.Detach();
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error performing Tesseract preprocessing {0}", ex.ToString());
                // Deserialization or variable errors return TesseractEnginePreprocessFailure and
                // skip the base preprocessing.
                return OCRResultCode.TesseractEnginePreprocessFailure;
            }

            return base.Preprocess();
        }
        
        protected override OCRResultCode Recognize()
        {
            try
            {
                // Tesseract receives an 8-bit grayscale Emgu image built from WorkingImage, which
                // is disposed once recognition has run.
                using (var handle = new Image<Gray, byte>(WorkingImage))
                {
                    _engine.SetImage(handle);
                    _engine.Recognize();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error running Tesseract engine {0}", ex.ToString());
                return OCRResultCode.TesseractEngineProcessFailure;
            }

            try
            {
                Output.Text = _engine.GetUTF8Text();

                var characters = _engine.GetCharacters();
                // The average leaves out characters with empty text, and its cost is turned into a
                // 0 to 100 score. If every character were empty, Average would throw and the
                // method would return TesseractEngineReadXMLFailure.
                if (characters != null && characters.Length > 0)
                {
                    // average confidence
                    Output.Confidence = NormalizeConfidence(characters
                        .Where(ch => !string.IsNullOrEmpty(ch.Text))
                        .Average(ch => ch.Cost));

                    if (Options.ExtractWords)
                    {
                        var sb = new StringBuilder();
                        // word accumulates the union of the current word's character boxes, and
                        // cost accumulates the sum of their costs, later divided by the word's
                        // text length.
                        var word = Rectangle.Empty;
                        var cost = 0.0d;

                        foreach (var ch in characters)
                        {
                            // A blank character closes the current word, while blanks between
                            // words are skipped and never appended.
                            if ((string.IsNullOrEmpty(ch.Text) || string.IsNullOrWhiteSpace(ch.Text)) && sb.Length > 0)
                            {
                                // Each finished word takes the mean character cost as its
                                // confidence. For example, costs 100 and 300 over "ab" average
                                // 200, which normalizes to 80.
                                Output.TextInfo.Add(new TextInfo(sb.ToString(), word, NormalizeConfidence(cost / sb.Length)));
                                sb.Clear();
                                word = Rectangle.Empty;
                                cost = 0.0d;
                            }
                            else if (!string.IsNullOrWhiteSpace(ch.Text))
                            {
                                sb.Append(ch.Text);
                                cost += ch.Cost;
                                word = word.IsEmpty
                                    ? NormalizeRectangle(ch.Region)
                                    : Rectangle.Union(word, NormalizeRectangle(ch.Region));
                            }
                        }

                        // Text after the last blank still forms a word, so a final word with no
                        // trailing blank is kept.
                        if (sb.Length > 0)
                        {
                            Output.TextInfo.Add(new TextInfo(sb.ToString(), word, NormalizeConfidence(cost / sb.Length)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error processing Tesseract engine {0}", ex.ToString());
                return OCRResultCode.TesseractEngineReadXMLFailure;
            }
            
            return OCRResultCode.Success;
        }
        
        // Tesseract confidence is returned as a real number (float typically) in the range of 0 up to (but not including) 1000 — the distance from CT_BLOB_BAD (see wordrec/adaptmatch.cpp) for the best classifier match. 0 indicates a likely match, while > 300 is poor, > 500 is a near-certain miss.
        // In Emgu: cost (Tesseract character confidence - the lower the better)
        // However, 'confidence' in the rest of the code is expected to be in the range of [0,100] with 0 = bad, 100 = good 
        private static int NormalizeConfidence(double confidence)
        {
            // Costs above 1000 or below 0 give 0. Otherwise the score falls linearly: cost 0 gives
            // 100, 250 gives 75 and 1000 gives 0.
            if (confidence > 1000 || confidence < 0)
            {
                return 0;
            }

            return (int)(((1000 - confidence) / 10));
        }

        private Rectangle NormalizeRectangle(Rectangle rc)
        {
            // No scale, or a scale within 1e-6 of 1.0, leaves the box unchanged.
            if (!Options.Scale.HasValue || Utils.IsApproximatelyEqual(1.0, Options.Scale.Value, 1e-06))
            {
                return rc;
            }

            var scale = Options.Scale.Value;
            // Each edge is divided by the scale and truncated, so with a scale of 2.0 a left edge
            // of 41 becomes 20 and a right edge of 101 becomes 50.
            return Rectangle.FromLTRB(
                (int) (rc.Left/scale),
                (int) (rc.Top/scale),
                (int) (rc.Right/scale),
                (int) (rc.Bottom/scale));
        }

        protected override OCRResultCode Release()
        {
            // Dispose nulls _engine, so a later second call does nothing.
            Dispose();
            return base.Release();
        }

        #region IEngine impl

        public override bool IsAvailable()
        {
            // Reports available without checking for tessdata; a missing folder shows up later as
            // a loader failure or an empty language list.
            return true;
        }
        
        public override string[] GetLanguages()
        {
            try
            {
                // Language names are the trained data file names without their extension.
                var languages = Directory
                    .EnumerateFiles(s_tessdataPath, "*.traineddata")
                    .ToList()
                    .ConvertAll(filename => Path.GetFileNameWithoutExtension(filename));

                return languages.ToArray();
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Tesseract data not found: {0}", ex.ToString());
                return new string[] { };
            }
        }

        #endregion

        #region IDisposable impl

        public void Dispose()
        {
            if (_engine != null)
            {
                _engine.Dispose();
                _engine = null;
            }
        }

        #endregion
    }
}
