/*
 * Contract for an image that can be read by OCR asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;

using UiPath.Vision.OCR;

namespace UiPath.Vision
{
    public interface IUiImage
    {
        Task<OCROutput> ScrapeOCRAsync(OCROptions   options, CancellationToken cancellationToken);
    }
}
