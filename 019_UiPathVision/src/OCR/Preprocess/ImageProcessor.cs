/*
 * Declares the image preprocessing contract. A processor attaches a Bitmap, applies single
 * operations or IAlgorithm instances, and returns the result through Detach. Each algorithm
 * receives the processor in Apply, so it can call the processor's operations.
 */
using System.Drawing;
using System.Collections.Generic;

namespace UiPath.Vision.OCR.Preprocess
{
    public interface IAlgorithm
    {
        AlgorithmType Type { get; }
        void Apply(IImageProcessor processor);
    }

    public interface IImageProcessor
    {
        void Attach(Bitmap image);
        void Apply(IAlgorithm algorithm);
        /// <summary>
        /// The collection overload takes several algorithms in one call, and ICollection lets
        /// callers pass a list in the order they build it.
        /// </summary>
        void Apply(ICollection<IAlgorithm> algorithms);
        Bitmap Detach();

        void Invert();
        void Binarize(byte threshold);
        void Deskew();
        void Grayscale();
        void RemoveLines();
        void Scale(double scaleValue);
        void Sharpen();
    }

    public enum ImageEngine
    {
        AForge = 0,
        OpenCV = 1,
        Legacy = 2
    }

    /// <summary>
    /// Values are distinct powers of two, from 1 to 64, so they can be combined bitwise without
    /// clashing. None is 0.
    /// </summary>
    public enum AlgorithmType
    {
        None        = 0,
        Invert      = 1,
        Grayscale   = 2,
        Deskew      = 4,
        Sharpen     = 8,
        Scale       = 16,
        Binarize    = 32,
        RemoveLines = 64
    }
}
