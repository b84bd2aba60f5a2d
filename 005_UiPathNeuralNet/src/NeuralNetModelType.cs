/*
 * Supported network kinds that NeuralNetFactory.CreateModel can build.
 */
namespace UiPath.NeuralNet
{
    public enum NeuralNetModelType
    {
        CntkConvNet = 0
    }
}
