/*
 * Maps the last dot-separated part of a file name to a System.Drawing ImageFormat by looking up
 * ImageFormat's static property of the same name by reflection. For example, "shot.png" yields
 * ImageFormat.Png.
 */
using System;
using System.Drawing.Imaging;
using System.Linq;
using System.Reflection;

namespace UiPath.Vision.Helpers
{
    static class ExtensionHelper
    {
        internal static ImageFormat ExtractImageFormat(string fileName)
        {
            var extension = fileName.Split('.').LastOrDefault();
            if (string.IsNullOrWhiteSpace(extension))
            {
                throw new Exception("Image file extension is required in order to save the image file.");
            }
            extension = extension.Trim().ToLower();
            char[] a = extension.ToCharArray();
            // Subtracting 32 uppercases an ASCII lowercase first letter, so "png" becomes "Png"
            // and matches the property name.
            a[0] = (char)(a[0] - 32);
            extension = new string(a);
            if (extension == "Jpg") { extension = "Jpeg"; }
            if (extension == "Tif") { extension = "Tiff"; }
            var propertyInfo = typeof(ImageFormat).GetProperty(extension);
            if (propertyInfo == null)
                throw new ArgumentException("Invalid image file extension. Please provide a complete/correct save path.");

            ImageFormat format = (ImageFormat)propertyInfo.GetValue(null, null);
            return format;
        }
    }
}
