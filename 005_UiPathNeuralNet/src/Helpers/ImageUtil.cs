/*
 * Scales an Emgu image to a fixed width and height, either by stretching or by letterboxing.
 * Letterboxing centers the scaled image on a new canvas of the target size. The string overload
 * loads the file and then delegates to the image overload.
 */
using System;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;

namespace UiPath.NeuralNet.Helpers
{
    public class ImageUtil
    {
        /// <summary>
        /// With keepAspectRatio the longer relative side fills the target. Example: 200×100 into
        /// 100×100 gives ratio 2 &gt; 1, resized to 100×ceil(100·100/200)=50 with topOffset 25.
        /// onlyPadding skips scaling for images that already fit and only centers them.
        /// </summary>
        public static Image<TColor, TDepth> TransformImage<TColor, TDepth>(Image<TColor, TDepth> image, int width, int height, 
            bool keepAspectRatio = true, bool onlyPadding = false) where TColor : struct, IColor where TDepth : new()
        {
            if (!keepAspectRatio)
            {
                return image.Resize(width, height, Inter.Cubic);
            }

            var initialHeight = image.Height;
            var initialWidth = image.Width;

            var resizedHeight = initialHeight;
            var resizedWidth = initialWidth;

            var topOffset = 0;
            var leftOffset = 0;

            var inputImageRatio = (initialWidth * 1.0) / (initialHeight);
            var targetRatio = (width * 1.0) / (height);

            // A 50×40 image into 100×100 with onlyPadding stays 50×40 at offsets (25,30). Larger
            // images fall through to the scaling branches below.
            if (initialWidth <= width && initialHeight <= height && onlyPadding)
            {
                topOffset = Convert.ToInt32((height - resizedHeight) / 2);
                leftOffset = Convert.ToInt32((width - resizedWidth) / 2);
            }
            else if (inputImageRatio > targetRatio)
            {
                if (initialWidth > width || !onlyPadding)
                {
                    resizedWidth = width;

                    resizedHeight = Convert.ToInt32(Math.Ceiling(width * initialHeight / (initialWidth * 1.0)));
                    topOffset = Convert.ToInt32((height - resizedHeight) / 2);
                    leftOffset = 0;
                }
            }
            else if (inputImageRatio <= targetRatio)
            {
                if (initialHeight > height || !onlyPadding)
                {
                    resizedHeight = height;
                    resizedWidth = Convert.ToInt32(Math.Ceiling(height * initialWidth / (initialHeight * 1.0)));
                    leftOffset = Convert.ToInt32((width - resizedWidth) / 2);
                    topOffset = 0;
                }
            }

            var imageRect = new Rectangle(leftOffset, topOffset, resizedWidth, resizedHeight);
            // ROI limits CopyTo to the offset rectangle. ROI is then reset so the returned image
            // is the full target size.
            var result = new Image<TColor, TDepth>(new Size() { Height = height, Width = width}) { ROI = imageRect };
            using (var imageResized = image.Resize(resizedWidth, resizedHeight, Inter.Cubic))
            {
                imageResized.CopyTo(result);
                result.ROI = Rectangle.Empty;
                return result;
            }
        }
        
        public static Image<TColor, TDepth> TransformImage<TColor, TDepth>(string imageFile, int width, int height,
            bool keepAspectRatio = true, bool onlyPadding = false) where TColor : struct, IColor where TDepth : new()
        {
            return TransformImage(new Image<TColor, TDepth>(imageFile), width, height, keepAspectRatio, onlyPadding);
        }

    }
}
