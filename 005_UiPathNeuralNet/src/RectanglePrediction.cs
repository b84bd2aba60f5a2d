/*
 * Holds one candidate rectangle with its raw score vector. ClassProbabilities ranks class indexes
 * by descending score, and SelectedClass returns the ClassIndex-th entry of that ranking, so
 * ClassIndex 0 means the top class. Entropy is the sum of -p·ln p over the scores. Both are cached
 * on first read and are not recomputed if Predictions changes.
 */
using System;
using System.Linq;

namespace UiPath.NeuralNet
{
    public class RectanglePrediction
    {
        private int[] _predictedClasses;
        private double? _entropy;

        public System.Drawing.Rectangle Rect { get; set; }

        public float[] Predictions { get; set; }

        public double Entropy
        {
            get
            {
                if (!_entropy.HasValue)
                {
                    _entropy = ComputeEntropy();
                }
                return _entropy.Value;
            }
        }

        public int[] ClassProbabilities
        {
            // Example: scores [0.1, 0.7, 0.2] give [1, 2, 0].
            get { return _predictedClasses ?? (_predictedClasses = Predictions.Select((item, index) => new { item, index }).OrderByDescending(item => item.item).Select(item => item.index).ToArray()); }
        }


        public int SelectedClass
        {
            get { return ClassProbabilities[ClassIndex]; }
        }

        public int ClassIndex { get; set; }

        private double ComputeEntropy()
        {
            double entropy = 0;
            foreach (var prediction in Predictions)
            {
                entropy -= prediction * Math.Log(prediction);
            }

            return entropy;
        }
    }
}
