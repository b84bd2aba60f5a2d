/*
 * Channel orders a network can expect for its input pixels.
 */
namespace UiPath.NeuralNet
{
    public enum ColorFormat
    {
        Rgb = 0,
        Bgr = 1
    }
}
