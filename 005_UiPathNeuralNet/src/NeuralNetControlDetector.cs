/*
 * Finds UI controls in a screenshot and classifies each one. DetectControls gets candidate
 * rectangles from RegionProposalsDetector and picks the pixel channel order the network expects.
 * It then hands off to DetectControlsInternal, which pads and crops each rectangle, resizes it to
 * the network input size with ImageUtil.TransformImage, converts it to floats and scores all crops
 * in one ComputePredictions call. The network comes from NeuralNetFactory, so detectors for the
 * same model file share one loaded model. Label names are looked up by the index of each crop's
 * highest score.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using UiPath.NeuralNet.Extensions;
using UiPath.NeuralNet.Helpers;

namespace UiPath.NeuralNet
{
    public class NeuralNetControlDetector
    {
        /// <summary>
        /// Shared instance cached by NeuralNetFactory per model file path.
        /// </summary>
        private readonly NeuralNetBase _neuralNet;
        private readonly Dictionary<int, string> _labels;
        private readonly bool _keepAspectRatio;

        /// <summary>
        /// Labels in the order of their integer keys, the network's output indexes.
        /// </summary>
        public string[] Labels => _labels.OrderBy(item => item.Key)
            .Select(item => item.Value).ToArray();

        public NeuralNetControlDetector(string modelFilePath, NeuralNetModelType modelType, NeuralNetMetaInfo metaInfo)
        {
            _neuralNet = NeuralNetFactory.GetModel(modelFilePath, modelType);
            _labels = metaInfo.Labels;
            _keepAspectRatio = metaInfo.Keep_aspect_ratio;
        }

        /// <summary>
        /// Returns one prediction per filtered candidate, in the order FilterRegionProposals
        /// produced them. If location is given, only candidates containing that point are kept.
        /// With saveRois true, each crop is also written as a jpg under Output, in a folder named
        /// after its top label.
        /// </summary>
        public IEnumerable<RectanglePrediction> DetectControls(System.Drawing.Bitmap currentBitmap, Point? location = null, bool saveRois = false)
        {
            var rpDetector = new RegionProposalsDetector(currentBitmap);
            rpDetector.DetectRegionProposals(thresholdLevels: 255, maxRectangleArea: 40000, location: location);
            var filteredCandidateRectangles = rpDetector.FilterRegionProposals(true);
            IEnumerable<RectanglePrediction> results = null;
            // The detector only produces the rectangle list, so its grayscale image is released
            // before classification starts.
            rpDetector.Dispose();
            // The bitmap is loaded with the channel order the network reports;
            // CntkDetectionNeuralNet sets Bgr.
            switch (_neuralNet.ColorFormat)
            {
                case ColorFormat.Rgb:
                    results = DetectControlsInternal<Rgb>(filteredCandidateRectangles, currentBitmap, saveRois);
                    break;
                case ColorFormat.Bgr:
                    results = DetectControlsInternal<Bgr>(filteredCandidateRectangles, currentBitmap, saveRois);
                    break;
            }
            return results;
        }

        /// <summary>
        /// Copies each byte to a float without scaling, so pixel values stay in 0–255 and the row,
        /// column, channel layout is kept.
        /// </summary>
        private float[,,] ConvertToFloatArray(byte[,,] source)
        {
            var result = new float[source.GetLength(0), source.GetLength(1), source.GetLength(2)];
            for (var m = 0; m < source.GetLength(0); m++)
            {
                for (var n = 0; n < source.GetLength(1); n++)
                {
                    for (var o = 0; o < source.GetLength(2); o++)
                    {
                        result[m, n, o] = source[m, n, o];
                    }
                }
            }
            return result;
        }

        private IEnumerable<RectanglePrediction> DetectControlsInternal<TColor>(IList<Rectangle> rectangles, Bitmap currentBitmap, bool saveRois = false) where TColor : struct, IColor
        {
            var results = new List<RectanglePrediction>();
            using (var bitmap = new Image<TColor, byte>(currentBitmap))
            {
                var imageList = new List<float[,,]>();
                var squareImagesList = new List<Image<TColor, byte>>();
                foreach (var rectangle in rectangles)
                {
                    // Each rectangle is grown by 6 pixels per side, clipped to the bitmap. The
                    // padded crop is what gets resized and, when saving, written to disk.
                    var croppedImage = bitmap.GetSubRect(rectangle.Pad(6, bitmap.Width, bitmap.Height));
                    squareImagesList.Add(croppedImage);
                    using (var image = ImageUtil.TransformImage(croppedImage, _neuralNet.Width, _neuralNet.Height, _keepAspectRatio))
                    {
                        imageList.Add(ConvertToFloatArray(image.ManagedArray as byte[,,]));
                    }
                }

                // With no candidates there is nothing to score, so the network is not called with
                // an empty batch.
                if (imageList.Count == 0)
                {
                    return results;
                }

                var classPrediction = _neuralNet.ComputePredictions(imageList);
                // For each crop this finds the index of the highest of the first _labels.Count
                // scores, and ties keep the lower index. Example: scores [0.1, 0.7, 0.2] give
                // index 1, which is used as the label key.
                var classIndexes = new int[rectangles.Count];
                for (var i = 0; i < rectangles.Count; i++)
                {
                    var maxScore = float.MinValue;
                    for (var j = 0; j < _labels.Count; j++)
                    {
                        if (classPrediction[i][j] > maxScore)
                        {
                            maxScore = classPrediction[i][j];
                            classIndexes[i] = j;
                        }
                    }
                    // The full score vector is kept so callers can rank classes. Rect is the
                    // unpadded candidate rectangle.
                    var content = new RectanglePrediction
                    {
                        Rect = rectangles[i],
                        Predictions = classPrediction[i]
                    };
                    results.Add(content);
                    if (saveRois)
                    {
                        const string directory = "Output";
                        if (!Directory.Exists(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }
                        var labelFolder = _labels[classIndexes[i]];
                        var labelPath = Path.Combine(directory, labelFolder);
                        if (!Directory.Exists(labelPath))
                        {
                            Directory.CreateDirectory(labelPath);
                        }
                        // A random file name keeps repeated runs from overwriting earlier crops in
                        // the same label folder.
                        var name = $"{Path.GetFileNameWithoutExtension(Path.GetRandomFileName())}.jpg";
                        var path = Path.Combine(labelPath, name);
                        squareImagesList[i].Save(path);
                    }
                }

                return results;
            }
        }

    }
}
