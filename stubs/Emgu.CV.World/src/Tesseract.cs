// Stand-in for Emgu CV 3.x (Emgu.CV.World): the Tesseract OCR wrapper (Emgu.CV.OCR), running the Tesseract
// that OpenCvSharp's native library carries, with language data from a tessdata folder.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using OpenCvSharp;
using OpenCvSharp.Text;

namespace Emgu.CV.OCR
{
    public enum OcrEngineMode { TesseractOnly = 0, CubeOnly = 1, TesseractCubeCombined = 2, Default = 3 }

    public class Tesseract : Emgu.Util.DisposableObject
    {
        /// <summary>Tesseract's own page segmentation default for its API: one uniform block of text.</summary>
        private const int SingleBlock = 6;

        public struct Character
        {
            public string Text;
            /// <summary>0 (sure) to 1000 (a miss): ten times the distance of Tesseract's confidence from 100.</summary>
            public float Cost;
            public Rectangle Region;
        }

        private readonly string _dataPath;
        private readonly string _language;
        private readonly OcrEngineMode _mode;
        private readonly Dictionary<string, string> _variables = new Dictionary<string, string>();
        private Mat _image;
        private string _text = string.Empty;
        private Character[] _characters = new Character[0];

        /// <summary>dataPath is the tessdata folder or its parent; every language of "a+b" needs its traineddata there.</summary>
        public Tesseract(string dataPath, string language, OcrEngineMode mode)
        {
            _dataPath = new[] { dataPath, Path.Combine(dataPath ?? string.Empty, "tessdata") }
                .FirstOrDefault(p => !string.IsNullOrEmpty(p) && language.Split('+').All(l => File.Exists(Path.Combine(p, l + ".traineddata"))));
            if (_dataPath == null)
            {
                throw new ArgumentException($"Unable to create ocr model using Path '{dataPath}', language '{language}' and OcrEngineMode '{mode}'.");
            }
            _language = language;
            _mode = mode;
        }

        /// <summary>Takes the character white list and black list; other variables are refused.</summary>
        public bool SetVariable(string variable, string value)
        {
            if (variable != "tessedit_char_whitelist" && variable != "tessedit_char_blacklist") return false;
            _variables[variable] = value;
            return true;
        }

        public void SetImage(IInputArray image)
        {
            _image?.Dispose();
            _image = CvInvoke.MatOf(image).Clone();
        }

        public int Recognize()
        {
            _variables.TryGetValue("tessedit_char_whitelist", out var allowed);
            _variables.TryGetValue("tessedit_char_blacklist", out var denied);
            if (string.IsNullOrEmpty(allowed) && !string.IsNullOrEmpty(denied))
            {
                // The wrapped engine takes only a white list: printable ASCII less the denied characters.
                allowed = new string(Enumerable.Range(33, 94).Select(c => (char)c).Where(c => denied.IndexOf(c) < 0).ToArray());
            }

            using (var ocr = OCRTesseract.Create(_dataPath, _language, string.IsNullOrEmpty(allowed) ? null : allowed, (int)_mode, SingleBlock))
            {
                ocr.Run(_image, out _text, out Rect[] rects, out string[] words, out float[] confidences, ComponentLevels.Word);
                var characters = new List<Character>();
                for (int i = 0; i < words.Length; i++)
                {
                    var cost = (100 - confidences[i]) * 10;
                    var region = new Rectangle(rects[i].X, rects[i].Y, rects[i].Width, rects[i].Height);
                    // Characters come word by word, each with its word's box and cost, and a blank after each word.
                    characters.AddRange(words[i].Select(c => new Character { Text = c.ToString(), Cost = cost, Region = region }));
                    characters.Add(new Character { Text = " ", Cost = cost, Region = Rectangle.Empty });
                }
                _characters = characters.ToArray();
            }
            return 0;
        }

        public string GetUTF8Text() => _text;

        public Character[] GetCharacters() => _characters;

        protected override void DisposeObject()
        {
            _image?.Dispose();
            _image = null;
        }
    }
}
