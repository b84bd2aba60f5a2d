/*
 * Maps an ImageEngine value to a new processor of the matching kind, and names AForge as the
 * default engine. Each call builds a fresh instance.
 */
namespace UiPath.Vision.OCR.Preprocess
{
    public static class ImageProcessorProvider
    {
        public static IImageProcessor GetProcessor(this ImageEngine engine)
        {
            IImageProcessor processor = null;
            switch (engine)
            {
                case ImageEngine.AForge:
                    processor = new AforgePreprocessor();
                    break;
                case ImageEngine.OpenCV:
                    processor = new OpenCVPreprocessor();
                    break;
                case ImageEngine.Legacy:
                    processor = new LegacyPreprocessor();
                    break;
            }
            // Any value other than the three handled cases falls through the switch and returns
            // null.
            return processor;
        }

        public static ImageEngine Default { get { return ImageEngine.AForge; } }
    }
}
