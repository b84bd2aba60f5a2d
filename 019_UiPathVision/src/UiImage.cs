using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Vision.Core.OCR;
using UiPath.Vision.OCR;

namespace UiPath.Vision
{
    /// <summary>
    /// An image on screen or on disk, to search in or to read with OCR.
    /// </summary>
    public class UiImage : IUiImage, IDisposable
    {
        public UiImage(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; private set; }

        public Task<OCROutput> ScrapeOCRAsync(OCROptions options, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var resultCode = VisionClient.Scrape(new OCRInput(Bitmap), options, out var output);
                if (!OCRResultCode.Success.Equals(resultCode))
                {
                    throw new Exception($"OCR failed: {resultCode}");
                }
                return output;
            }, cancellationToken);
        }

        public void Dispose()
        {
            Bitmap?.Dispose();
            Bitmap = null;
        }
    }

    /// <summary>
    /// Where optional assemblies are loaded from: the folder of this assembly.
    /// </summary>
    internal static class ContentFolderResolver
    {
        internal static string ContentFolder => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    }
}
