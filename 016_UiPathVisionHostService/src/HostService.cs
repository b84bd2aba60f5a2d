/*
 * Answers two kinds of request: OCR scraping, which is passed straight to VisionClient, and
 * control detection on an image, which uses a neural-net detector. The detector is built on first
 * use from app settings: a JSON meta-info file path, a model type name and a model path. Each
 * request runs inside a RefContext using-scope, and detection results are copied into response
 * objects before that scope ends.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using UiPath.NeuralNet;
using UiPath.Vision.Core.OCR;
using UiPath.Vision.Hosting.Service;
using UiPath.Vision.NeuralNet;
using UiPath.Vision.OCR;
using Point = System.Drawing.Point;

namespace UiPath.Vision.Host.Service
{
    internal class HostService : HostServiceBase, IHostService
    {
        /// <summary>
        /// Lazy with a factory defaults to thread-safe execution, so concurrent first calls load
        /// the model once. A factory exception is cached and rethrown on every later access.
        /// </summary>
        private readonly Lazy<NeuralNetControlDetector> _neuralNetDetector =
            new Lazy<NeuralNetControlDetector>(
                () =>
                {
                    var metaInfo =
                        Newtonsoft.Json.JsonConvert.DeserializeObject<NeuralNetMetaInfo>(
                            File.ReadAllText(
                                ConfigurationManager.AppSettings["metaInfo"]));

                    NeuralNetModelType modelType;

                    // A missing or unrecognised "modelType" setting falls back to the enum's
                    // default value instead of failing.
                    if (!Enum.TryParse(ConfigurationManager.AppSettings["modelType"], out modelType))
                    {
                        modelType = default(NeuralNetModelType);
                    }

                    return new NeuralNetControlDetector(
                        ConfigurationManager.AppSettings["modelPath"],
                        modelType,
                        metaInfo
                    );
                });

        public OCRResultCode Scrape(OCRInput input, OCROptions options, out OCROutput output)
        {
            using (new RefContext())
            {
                return VisionClient.Scrape(input, options, out output);
            }
        }

        public FindControlsResponse FindControls(ImageData imageData, Point? location)
        {
            using (new RefContext())
            {
                IEnumerable<RectanglePrediction> predictions;

                var image = imageData.Image;
                // An existing file path takes precedence over the inline bytes. A path that does
                // not exist silently falls back to imageData.Image.
                if (imageData.ImageFile != null && File.Exists(imageData.ImageFile))
                {
                    image = File.ReadAllBytes(imageData.ImageFile);
                }

                // The stream stays open while the bitmap is read, and the bitmap is released after
                // detection.
                using (var memStream = new MemoryStream(image))
                using (var bitmap = new Bitmap(memStream))
                {
                    predictions = _neuralNetDetector.Value.DetectControls(bitmap, location, false);
                }

                var result = new FindControlsResponse
                    { Labels = _neuralNetDetector.Value.Labels };

                // A null result still returns the labels, with Rectangles left unset.
                if (predictions == null)
                {
                    return result;
                }

                // ToArray forces enumeration here, so any lazy prediction sequence is consumed
                // inside the RefContext scope.
                result.Rectangles =
                    predictions.Select(
                        item =>
                            new RectanglePredictionData
                                { Predictions = item.Predictions, Rectangle = item.Rect }).ToArray();

                return result;
            }
        }
    }
}
