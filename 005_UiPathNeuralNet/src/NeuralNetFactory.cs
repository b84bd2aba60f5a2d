/*
 * Builds network instances by model type and caches them by file path, so repeated requests for
 * one file reuse a single loaded model.
 */
using System;
using System.Collections.Generic;

namespace UiPath.NeuralNet
{
    public class NeuralNetFactory
    {
        private static readonly Dictionary<string, NeuralNetBase> Models = new Dictionary<string, NeuralNetBase>();
        private static readonly object Sync = new object();

        public static NeuralNetBase CreateModel(string filepath, NeuralNetModelType type)
        {
            switch (type)
            {
                case NeuralNetModelType.CntkConvNet:
                    return new CntkDetectionNeuralNet(filepath);
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        /// <summary>
        /// The lock makes concurrent callers create each path's model only once. The cache key is
        /// the path alone, so a second call with the same path but another type returns the cached
        /// model.
        /// </summary>
        public static NeuralNetBase GetModel(string filepath, NeuralNetModelType type)
        {
            lock (Sync)
            {
                if (!Models.ContainsKey(filepath))
                {
                    var model = CreateModel(filepath, type);
                    Models.Add(filepath, model);
                }
                return Models[filepath];
            }
        }
    }
}
