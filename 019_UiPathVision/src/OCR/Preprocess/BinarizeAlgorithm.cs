/*
 * Carries a byte threshold, 120 unless given, and on Apply passes it to the processor's Binarize;
 * the constructor fixes the algorithm type as Binarize.
 */
using System;

namespace UiPath.Vision.OCR.Preprocess
{
    public class BinarizeAlgorithm : GenericAlgorithm
    {
        private const byte Default = 120;
        public byte Threshold { get; private set; }

        public BinarizeAlgorithm(byte threshold = Default) : base(AlgorithmType.Binarize)
        {
            this.Threshold = threshold;
        }

        public override void Apply(IImageProcessor processor)
        {
            if (!AlgorithmType.Binarize.Equals(Type))
            {
                throw new Exception("Invalid algorithm");
            }

            processor.Binarize(Threshold);
        }
    }
}
