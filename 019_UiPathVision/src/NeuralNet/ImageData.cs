/*
 * WCF data contract that carries an image either as PNG-encoded bytes or as a file path. The Image
 * constructor encodes to PNG in memory, while the string constructor only stores the path.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Serialization;

namespace UiPath.Vision.NeuralNet
{
    [DataContract]
    public class ImageData
    {
        [DataMember]
        public byte[] Image { get; set; }

        [DataMember]
        public string ImageFile { get; set; }

        public ImageData(Image image)
        {
            using (var ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Png);
                Image = ms.ToArray();

                ms.Close();
            }
        }

        public ImageData() { }

        public ImageData(string imageFile)
        {
            ImageFile = imageFile;
        }
    }
}
