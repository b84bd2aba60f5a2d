/*
 * WCF data contract returned by FindControls, carrying predicted rectangles and a separate array
 * of label strings.
 */
using System.Runtime.Serialization;

namespace UiPath.Vision.NeuralNet
{
    [DataContract]
    public class FindControlsResponse
    {
        [DataMember]
        public RectanglePredictionData[] Rectangles { get; set; }

        [DataMember]
        public string[] Labels { get; set; }
    }
}
