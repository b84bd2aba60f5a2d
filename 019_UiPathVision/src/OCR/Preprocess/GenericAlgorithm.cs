/*
 * Applies a preprocessing step chosen by its AlgorithmType by calling the matching parameterless
 * method of the IImageProcessor, while None does nothing. Scale and Binarize need a value the type
 * alone cannot carry, so here they throw; ScaleAlgorithm and BinarizeAlgorithm override Apply to
 * supply that value.
 */
using System;

namespace UiPath.Vision.OCR.Preprocess
{
    public class GenericAlgorithm : IAlgorithm
    {
        public AlgorithmType Type { get; private set; }

        public GenericAlgorithm(AlgorithmType type)
        {
            Type = type;
        }

        public virtual void Apply(IImageProcessor processor)
        {
            switch (Type)
            {
                case AlgorithmType.None:
                    break;
                case AlgorithmType.Invert:
                    processor.Invert();
                    break;
                case AlgorithmType.Grayscale:
                    processor.Grayscale();
                    break;
                case AlgorithmType.Deskew:
                    processor.Deskew();
                    break;
                case AlgorithmType.Sharpen:
                    processor.Sharpen();
                    break;
                case AlgorithmType.Scale:
                case AlgorithmType.Binarize:
                    throw new Exception("Invalid generic algorithm");
                case AlgorithmType.RemoveLines:
                    processor.RemoveLines();
                    break;
            }
        }
    }
}
