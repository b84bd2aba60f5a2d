// Plain stand-in for CNTK 2.x (Cntk.Core.Managed): no neural-net runtime is had here. A "model" is a text file
// whose first line is the input shape (width height channels, CNTK's order) and whose second line is the number of outputs;
// evaluating it gives every sample the same score for every output (1 / outputs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CNTK
{
    public class DeviceDescriptor
    {
        public static DeviceDescriptor CPUDevice { get; } = new DeviceDescriptor();
    }

    /// <summary>Dimensions in the order the model file gives them.</summary>
    public class NDShape
    {
        private readonly int[] _dimensions;

        public NDShape(params int[] dimensions) { _dimensions = dimensions; }

        public int this[int axis] => _dimensions[axis];

        public int TotalSize => _dimensions.Aggregate(1, (a, b) => a * b);
    }

    public class Variable
    {
        internal Variable(NDShape shape) { Shape = shape; }

        public NDShape Shape { get; }
    }

    public class Value
    {
        internal Value(int samples) { Samples = samples; }

        internal int Samples { get; }

        internal IList<IList<float>> Data { get; set; }

        /// <summary>The batch holds as many samples as the data fills whole sample shapes.</summary>
        public static Value CreateBatch<T>(NDShape sampleShape, IEnumerable<T> batch, DeviceDescriptor device, bool readOnly = false)
        {
            var count = batch.Count();
            if (count % sampleShape.TotalSize != 0)
            {
                throw new ArgumentException("The batch size is not a multiple of the sample size.");
            }
            return new Value(count / sampleShape.TotalSize);
        }

        public IList<IList<T>> GetDenseData<T>(Variable outputVariable) => Data.Select(s => (IList<T>)s.Cast<T>().ToList()).ToList();
    }

    public class Function
    {
        private Function(Variable input, Variable output)
        {
            Arguments = new[] { input };
            Output = output;
        }

        public IList<Variable> Arguments { get; }

        public Variable Output { get; }

        public static Function Load(string modelFile, DeviceDescriptor computeDevice)
        {
            var lines = File.ReadAllLines(modelFile);
            var input = lines[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            return new Function(new Variable(new NDShape(input)), new Variable(new NDShape(int.Parse(lines[1].Trim()))));
        }

        public void Evaluate(IDictionary<Variable, Value> arguments, IDictionary<Variable, Value> outputs, DeviceDescriptor computeDevice)
        {
            var samples = arguments[Arguments[0]].Samples;
            var classes = Output.Shape.TotalSize;
            var result = new Value(samples)
            {
                Data = Enumerable.Range(0, samples).Select(_ => (IList<float>)Enumerable.Repeat(1f / classes, classes).ToList()).ToList()
            };
            outputs[Output] = result;
        }
    }
}
