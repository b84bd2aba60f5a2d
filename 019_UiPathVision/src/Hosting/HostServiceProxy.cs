/*
 * Client side of the host service contract, forwarding each IHostService call over the channel
 * kept by HostServiceProxyBase. Scrape and FindControls wrap any transport error in a new
 * exception that keeps the original as its inner exception. Shutdown and Ping log their errors and
 * swallow them. Shutdown always releases the channel and factory afterwards, so it is the last
 * call to make on the proxy.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.ServiceModel;
using UiPath.Vision.Core.OCR;
using UiPath.Vision.Hosting.Service;
using UiPath.Vision.NeuralNet;
using UiPath.Vision.OCR;

namespace UiPath.Vision.Hosting
{
    internal class HostServiceProxy : HostServiceProxyBase<IHostService>, IHostService
    {
        internal HostServiceProxy(string endpointName) : base(endpointName) { }

        public OCRResultCode Scrape(OCRInput input, OCROptions options, out OCROutput output)
        {
            output = null;
            var returnCode = OCRResultCode.UnknownFailure;

            try
            {
                returnCode = Channel.Scrape(input, options, out output);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error scraping using host process: {0}", ex);
                throw new Exception("Error scraping using host process. Service is not available.", ex);
            }

            return returnCode;
        }

        public FindControlsResponse FindControls(ImageData imageData, Point? location)
        {
            try
            {
                return Channel.FindControls(imageData, location);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error detecting controls using host process: {0}", ex);
                throw new Exception("Error detecting controls using host process. Service is not available.", ex);
            }
        }

        public void Shutdown()
        {
            try
            {
                Channel?.Shutdown();
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error closing host process: {0}", ex);
            }
            finally
            {
                // Runs even when the remote shutdown fails, aborting the channel and closing the
                // factory.
                Release();
            }
        }

        public bool Ping()
        {
            try
            {
                if (Channel != null)
                {
                    // Returns false when there is no channel or the call fails, so callers can
                    // treat false as the host being unreachable.
                    return Channel.Ping();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error performing host process ping: {0}", ex);
            }

            return false;
        }
    }
}
