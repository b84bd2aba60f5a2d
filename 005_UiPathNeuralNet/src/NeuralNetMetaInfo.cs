/*
 * Model metadata: output index to label map, input size, and whether crops keep aspect ratio.
 */
namespace UiPath.NeuralNet
{
    public class NeuralNetMetaInfo
    {
        public const string NegativeClassName = "others";

        public System.Collections.Generic.Dictionary<int, string> Labels { get; set; }

        public int[] InputSize { get; set; }

        public bool Keep_aspect_ratio { get; set; }
    }
}
