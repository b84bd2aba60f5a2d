using System;
using System.Collections.Generic;
using System.Linq;
using CNTK;

namespace UiPath.NeuralNet
{
    public class CntkDetectionNeuralNet : NeuralNetBase
    {
        private readonly DeviceDescriptor _device;
        private readonly Function _model;

        public CntkDetectionNeuralNet(string filePath)
        {
            _device = DeviceDescriptor.CPUDevice;
            _model = Function.Load(filePath, _device);

            var inputShape = _model.Arguments.Single().Shape;

            // The model input shape is read as width, height, channels, so index 0 is the width
            // and index 1 the height.
            Width = inputShape[0];
            Height = inputShape[1];

            // The model expects crops in Bgr channel order, and this choice decides which color
            // type the detector converts crops to.
            ColorFormat = ColorFormat.Bgr;
        }

        public override float[][] ComputePredictions(IList<float[,,]> images)
        {
            var inputVar = _model.Arguments.Single();
            var inputShape = inputVar.Shape;

            var outputVar = _model.Output;

            // Create input data map.
            var inputDataMap = new Dictionary<Variable, Value>();
            var imagesData = new List<float>();
            foreach (var image in images)
            {
                // Each image is flattened in row-major order and appended, so the batch holds the
                // images back to back and each must match the input shape exactly.
                imagesData.AddRange(image.Cast<float>());
            }
            var inputVal = Value.CreateBatch(inputShape, imagesData, _device);
            inputDataMap.Add(inputVar, inputVal);

            // Create output data map. Using null as Value to indicate using system allocated memory.
            var outputDataMap = new Dictionary<Variable, Value> {{outputVar, null}};

            // Evaluate the model
            _model.Evaluate(inputDataMap, outputDataMap, _device);

            // GetDenseData returns one list per batch sample, so result rows line up with the
            // input images in order.
            var responseValues = outputDataMap[outputVar].GetDenseData<float>(outputVar);

            var result = new float[responseValues.Count][];
            for (var idx = 0; idx < responseValues.Count; idx++)
            {
                result[idx] = responseValues[idx].ToArray();
            }
            return result;
        }
    }
}
