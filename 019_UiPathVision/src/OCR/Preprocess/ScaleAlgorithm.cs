/*
 * Carries a scale factor and on Apply forwards it to the processor's Scale, unless the factor is
 * approximately 1.
 */
using System;

namespace UiPath.Vision.OCR.Preprocess
{
    public class ScaleAlgorithm : GenericAlgorithm
    {
        public double Scale { get; private set; }

        public ScaleAlgorithm(double scale) : base(AlgorithmType.Scale)
        {
            this.Scale = scale;
        }

        public override void Apply(IImageProcessor processor)
        {
            if (!AlgorithmType.Scale.Equals(Type))
            {
                throw new Exception("Invalid algorithm");
            }

            // The tolerance is relative and one millionth, so 1.0000005 returns without calling
            // the processor.
            if (Utils.IsApproximatelyEqual(1.0, this.Scale, 0.000001))
            {
                return;
            }

            processor.Scale(Scale);
        }
    }
}
