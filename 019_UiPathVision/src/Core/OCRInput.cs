using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Serialization;

namespace UiPath.Vision.Core.OCR
{
    /// <summary>
    /// The image to recognize, carried as PNG bytes so it can cross to the host process.
    /// </summary>
    [DataContract]
    public class OCRInput
    {
        [DataMember]
        public byte[] Image { get; set; }

        public OCRInput(Image image)
        {
            using (var ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Png);
                Image = ms.ToArray();
            }
        }

        public Bitmap GetBitmap()
        {
            // The stream is left open: a bitmap reads from its stream for as long as it lives.
            return new Bitmap(new MemoryStream(Image));
        }
    }
}
