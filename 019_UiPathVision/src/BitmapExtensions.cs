/*
 * Serializes a bitmap to bytes in its original encoding, falling back to PNG when that encoding
 * cannot be written.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace UiPath.Vision
{
    internal static class BitmapExtensions
    {
        public static byte[] ToByteArray(this Bitmap image)
        {
            using (var ms = new MemoryStream())
            {
                try
                {
                    image.Save(ms, image.RawFormat);
                }
                catch (ArgumentNullException)
                {
                    image.Save(ms, ImageFormat.Png);
                }

                ms.Seek(0, SeekOrigin.Begin);
                return ms.ToArray(); // return the byte array returned from the stream
            }
        }
    }
}
