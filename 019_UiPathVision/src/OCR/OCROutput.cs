/*
 * Data contracts for an OCR result that cross to and from the host process: the whole text with
 * its confidence and, per word, its text, box and confidence.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Serialization;

namespace UiPath.Vision.OCR
{
    [DataContract]
    public class OCROutput
    {
        [DataMember]
        public string Text { get; set; }

        /// <summary>0 (bad) to 100 (good).</summary>
        [DataMember]
        public int Confidence { get; set; }

        /// <summary>The words, filled when the options ask for them.</summary>
        [DataMember]
        public List<TextInfo> TextInfo { get; set; } = new List<TextInfo>();
    }

    [DataContract]
    public class TextInfo
    {
        /// <summary>
        /// Confidence is optional and stays 0 when the engine gives none for the word.
        /// </summary>
        public TextInfo(string text, Rectangle rectangle, int confidence = 0)
        {
            Text = text;
            Rectangle = rectangle;
            Confidence = confidence;
        }

        [DataMember]
        public string Text { get; set; }

        [DataMember]
        public Rectangle Rectangle { get; set; }

        [DataMember]
        public int Confidence { get; set; }
    }
}
