/*
 * Abstract network contract: input size, expected channel order, and batch scoring of float
 * images, one score array each.
 */
namespace UiPath.NeuralNet
{
    public abstract class NeuralNetBase
    {
        public int Width { get; protected set; }
        public int Height { get; protected set; }

        public ColorFormat ColorFormat { get; set; }

        public abstract float[][] ComputePredictions(System.Collections.Generic.IList<float[,,]> images);
    }
}
