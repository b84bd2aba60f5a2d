/*
 * WCF data contract that pairs a rectangle with an array of float prediction values.
 */
using System.Drawing;
using System.Runtime.Serialization;

namespace UiPath.Vision.NeuralNet
{
    [DataContractAttribute]
    public class RectanglePredictionData
    {
        [DataMemberAttribute]
        public float[] Predictions { get; set; }

        [DataMemberAttribute]
        public Rectangle Rectangle { get; set; }
    }
}
