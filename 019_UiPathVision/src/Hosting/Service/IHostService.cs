using System.Drawing;
using System.ServiceModel;

using UiPath.Vision.OCR;
using UiPath.Vision.NeuralNet;
using UiPath.Vision.Core.OCR;

namespace UiPath.Vision.Hosting.Service
{
    /// <summary>
    /// WCF contract for the out-of-process recognition host; the namespace is part of the wire
    /// contract and must match on both ends.
    /// </summary>
    [ServiceContract(Namespace = "http://UiPath.Vision.Service")]
    public interface IHostService
    {
        /// <summary>
        /// Performs OCR action
        /// </summary>
        [OperationContract]
        OCRResultCode Scrape(OCRInput input, OCROptions options, out OCROutput output);

        /// <summary>
        /// Location is optional; null means no point was supplied.
        /// </summary>
        [OperationContract]
        FindControlsResponse FindControls(ImageData imageData, Point? location);

        /// <summary>
        /// Shutdown the service
        /// </summary>
        [OperationContract]
        void Shutdown();

        /// <summary>
        /// Checks if host is alive
        /// </summary>
        /// <returns>True if is alive, otherwise will throw an exception</returns>
        [OperationContract]
        bool Ping();
    }
}
