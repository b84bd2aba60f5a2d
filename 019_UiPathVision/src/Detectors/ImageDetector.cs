/*
 * Locates a template bitmap inside a grayscale copy of a source bitmap, using normalized
 * correlation-coefficient template matching from Emgu CV. The constructor converts the source to
 * grayscale once, and each search reuses that copy, so the detector is built first, searched any
 * number of times, then disposed. The rectangle-returning FindAll tries coarse downscaled passes,
 * then the full image, then a range of source scales. It then collects several peaks by blanking
 * each found spot in the score map, and Find wraps it for a single result. The
 * TemplateMatch-returning FindAll instead sweeps many template scales around 1, refines each hit
 * with a local search, and keeps the one best score.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;

namespace UiPath.Vision.Detectors
{
    /// <summary>
    /// Result of the scale-sweeping search: the best match in source pixels, its correlation score,
    /// and the coarse template scale from the sweep that produced it.
    /// </summary>
    public class TemplateMatch
    {
        public Rectangle Rectangle;
        public double Scale;
        public double Score;

        public TemplateMatch(Rectangle rectangle, double score, double scale)
        {
            Rectangle = rectangle;
            Score = score;
            Scale = scale;
        }
    }

    /// <summary>
    /// Holds one grayscale source image for repeated template searches; the Emgu images it owns are
    /// released in Dispose.
    /// </summary>
    internal sealed class ImageDetector : IDisposable
    {
        /// <summary>
        /// Fast two-pass search is used only when the source has at least this many pixels and the
        /// template at least MinTemplateArea; smaller inputs go straight to the full-resolution
        /// pass.
        /// </summary>
        private const int MinImageArea = 1048576;  // 1024x1024
        private const int MinTemplateArea = 900;   // 30x30
        /// <summary>
        /// Range and step of source rescaling tried when direct matching fails: 0.5, 0.6 and so on
        /// up to 2 times the source size.
        /// </summary>
        private const double MinSearchScale = 0.5; // 50%
        private const double MaxSearchScale = 2; // 200%
        private const double SearchScaleStep = 0.1; // 10%
        private const double DeviationThresholdForCoefNormed = 5; // 5%
        private UiImage _image;
        private Image<Gray, byte> _bwSource;
          
        /// <summary>
        /// Runs once, before the first instance is built or a static member is used, so the
        /// resolver setup happens ahead of any Emgu CV call made through this class.
        /// </summary>
        static ImageDetector()
        {
            AssemblyResolver.Init();
        }

        internal ImageDetector(Bitmap image)
        {
            if (image == null)
            {
                throw new ArgumentException("Image cannot be empty.");
            }

            // The colour wrapper is needed only for the conversion and is disposed at once; all
            // searches work on the single-channel copy.
            using (var source = new Image<Bgr, byte>(image))
            {
                _bwSource = source.Convert<Gray, byte>();
            }
        }

        /// <summary>
        /// Nulls each field after disposing it, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            _bwSource?.Dispose();
            _bwSource = null;
            _image?.Dispose();
            _image = null;
        }

        /// <summary>
        /// Unwraps the UiImage and delegates to the Bitmap overload with scaled search enabled.
        /// </summary>
        internal IList<Rectangle> FindAll(UiImage target, double accuracy, int maxMatches = 127, bool fastSearch = true)
        {
            return FindAll(
                target.Bitmap,
                accuracy, maxMatches,
                fastSearch, true);
        }

        /// <summary>
        /// Searches for one or more occurrences of an image within another. Returns a list with the matches' locations
        /// The returned collection can be empty
        /// </summary>
        internal IList<Rectangle> FindAll(
            Bitmap template,
            double accuracy,
            int maxMatches = 127,
            bool fastSearch = true,
            bool scaledSearch = true)
        {
            if (template == null)
            {
                throw new ArgumentException("Template image cannot be empty!");
            }

            // Example: a 40x40 template (1600 px) on a 1920x1080 source (about 2.07 million px)
            // with fastSearch true qualifies; a 20x20 template does not, and then only pass 0
            // runs.
            bool useTwoPassSearch = (template.Width * template.Height >= MinTemplateArea)
                            && ((_bwSource.Cols * _bwSource.Rows) >= MinImageArea)
                            && fastSearch;

            Image<Gray, float> matching = null;
            // With two passes enabled the loop runs pass 2, 1 and 0, i.e. image scales 0.6, 0.8
            // and 1.0 (1 - 0.2 * pass), and it stops after the first pass whose best score reaches
            // accuracy.
            int matchingCount = useTwoPassSearch ? 2 : 0;
            double scaleStep = 0.2;
            // scaleGlobal converts the template size from the matching image back to the source
            // and stays 1 unless the scaled search below runs; scale converts a score-map location
            // back to source pixels.
            double scaleGlobal = 1; // Scale coefficient between the original images and the current matching ones
            double scale = 1; // Current scale coefficient
            Size templateSize = Size.Empty;
            var interpolation = Inter.Linear;
            // CcoeffNormed scores lie between -1 and 1, so accuracy is compared against that range
            // and 1 means a perfect match.
            var method = TemplateMatchingType.CcoeffNormed;

            double maxVal = 0;
            Point maxLoc = Point.Empty;

            var templateMatches = new List<Rectangle>();

            try
            {
                using (Image<Gray, byte> templateGray = new Image<Gray, byte>(template))
                {
                    // The idea is to detect approximately the template (first pass) working with smaller images
                    // For images of relatively small size, we use the whole matching algorithm (second pass)
                    for (int pass = matchingCount; pass >= 0 && maxVal < accuracy; pass--)
                    {
                        if (pass == 0)
                        {
                            // Performing the whole matching algorithm
                            matching?.Dispose();
                            matching = _bwSource.MatchTemplate(templateGray, method);

                            templateSize = template.Size;
                            scale = 1;
                        }
                        else
                        {
                            // Resizing both the template and the original to work with smaller images
                            double imageScale = 1 - scaleStep * pass;

                            using (var sourceResized = _bwSource.Resize(imageScale, interpolation))
                            {
                                using (var templateResized = templateGray.Resize(imageScale, interpolation))
                                {
                                    matching?.Dispose();
                                    matching = sourceResized.MatchTemplate(templateResized, method);
                                    templateSize = new Size(templateResized.Width, templateResized.Height);
                                    // Maps resized coordinates back: a 2000-column source shrunk
                                    // to 1200 columns gives scale 1.667, so a peak at x=300
                                    // becomes x=500 in the source.
                                    scale = (double)_bwSource.Cols / sourceResized.Cols;
                                }
                            }
                        }

                        // maxLoc is the top-left corner of the best placement in the score map,
                        // whose size is the image size minus the template size plus one in each
                        // dimension.
                        MinMax(matching, out maxVal, out maxLoc);
                    }

                    // If finding the template has failed, we probably need different scale for the original image
                    if (maxVal < accuracy && scaledSearch)
                    {
                        // Only the source is rescaled here and the template keeps its size, so a
                        // match at source scale 0.5 means the object appears twice as large as the
                        // template in the original.
                        for (double scaleOriginal = MinSearchScale; scaleOriginal <= MaxSearchScale && maxVal < accuracy; scaleOriginal += SearchScaleStep)
                        {
                            int scaledWidth = (int)(_bwSource.Cols * scaleOriginal);
                            int scaledHeight = (int)(_bwSource.Rows * scaleOriginal);

                            // Skips scales at which the shrunk source would not be larger than the
                            // template, because MatchTemplate needs an image at least as large as
                            // the template.
                            if (scaledWidth > templateGray.Cols && scaledHeight > templateGray.Rows)
                            {
                                using (var sourceResized = _bwSource.Resize(scaleOriginal, interpolation))
                                {
                                    matching?.Dispose();
                                    matching = sourceResized.MatchTemplate(templateGray, method);

                                    // Example: at scaleOriginal 0.5 a 2000-column source becomes
                                    // 1000 columns, so scaleGlobal is 2, and both positions and
                                    // template size are doubled when mapped back.
                                    scaleGlobal = (double)_bwSource.Cols / sourceResized.Cols;
                                    scale = scaleGlobal;
                                    templateSize = new Size((int)(template.Width * scaleGlobal), (int)(template.Height * scaleGlobal));
                                }

                                MinMax(matching, out maxVal, out maxLoc);
                            }
                        }
                    }

                    // Collects peaks in descending score order until the next peak falls below
                    // accuracy or maxMatches results are held; with maxMatches of zero or less
                    // nothing is added.
                    while (maxVal >= accuracy && templateMatches.Count < maxMatches)
                    {
                        // A template-sized box centred on the peak, in score-map coordinates;
                        // filling it with zero removes this occurrence and its near neighbours
                        // from later maxima.
                        Rectangle templateRectangleInMatchingMap = new Rectangle(
                            new Point(maxLoc.X - templateSize.Width / 2, maxLoc.Y - templateSize.Height / 2),
                            templateSize);
                        // The reported rectangle starts at the peak mapped to source pixels and
                        // has the template size scaled by scaleGlobal, which is the plain template
                        // size after the fixed-scale passes.
                        Rectangle rectangleInSourceImage = new Rectangle(
                            (int)(maxLoc.X * scale),
                            (int)(maxLoc.Y * scale),
                            (int)(template.Width * scaleGlobal),
                            (int)(template.Height * scaleGlobal));

                        // we found one occurrence of the template; We remove the location of this occurrence and seek again
                        matching.Draw(templateRectangleInMatchingMap, new Gray(0), -1);

                        templateMatches.Add(rectangleInSourceImage);

                        // Rescans the modified score map, so the next maximum is the best
                        // remaining occurrence.
                        MinMax(matching, out maxVal, out maxLoc);
                    }
                }
            }
            finally
            {
                // Releases the last score map even if matching throws; earlier maps are disposed
                // each time matching is reassigned.
                matching?.Dispose();
            }

            return templateMatches;
        }

        /// <summary>
        /// Scale-tolerant search that returns at most one TemplateMatch: a coarse scan of many
        /// template scales on shrunk images finds a candidate, and a fine scan around it picks the
        /// exact size and position.
        /// </summary>
        internal IEnumerable<TemplateMatch> FindAll(
            Bitmap template,
            double threshold,
            int maxMatches = 127,
            double templateScaleFactor = 1)
        {
            if (template == null)
                throw new ArgumentNullException("template");

            var templateMatches = new List<TemplateMatch>();

            // Initialize scale values
            double smallY = 0.4;

            // ratioCoef is 8^0.025, about 1.053, so the 41 values 0.4 * ratioCoef^x for x from 0
            // to 40 run geometrically from 0.4 up to 0.4 * 8 = 3.2.
            var numScaleStep = 8.0;
            var ratioCoef = Math.Pow(numScaleStep, 0.025);
            var scaleSmall = Enumerable.Range(0, 41)
                .Select(x => (Math.Pow((ratioCoef * 1), x)) * smallY)
                .ToList();

            // 1 is not in the geometric series, so it is added; sorting by max(x, 1/x) then tries
            // scale 1 first and moves outward, treating 0.5 and 2 as equally far from it.
            scaleSmall.Add(1);
            scaleSmall = scaleSmall.OrderBy(x => Math.Max(x, 1 / x)).ToList();

            // overscan is about 0.033, the fraction of the template size by which the refinement
            // window is widened on each side of the coarse hit.
            var overscan = (ratioCoef - 1) / (0.64 * 2.5);

            int numCoefsTmpl = 12;
            // scaleTpl holds 13 fine factors rising geometrically from 1/(1+overscan), about
            // 0.968, to (1+overscan)^(11/13), about 1.028, covering the gap between neighbouring
            // coarse scales.
            var coefsRatio = Math.Pow((1 + overscan) * (1 + overscan), 1.0 / (1 + numCoefsTmpl));
            var scaleTpl = Enumerable.Range(0, numCoefsTmpl + 1)
                .Select(x => 1.0 / (1 + overscan) * (Math.Pow(coefsRatio, x)))
                .ToList();

            // Initialize local variables
            double bestScore = 0;
            double bestScale = 0;
            Rectangle bestRectangle = new Rectangle(0, 0, 0, 0);

            using (Image<Gray, byte> fullTemplateImg = new Image<Gray, byte>(template))
            {
                var placementTmpl = new Rectangle(0, 0, fullTemplateImg.Width, fullTemplateImg.Height);
                // Templates larger than 10 pixels each way lose a one-pixel border: a 50x40
                // template becomes 48x38, copied from (1,1), so its outer pixels take no part in
                // matching.
                if (fullTemplateImg.Width > 10 && fullTemplateImg.Height > 10)
                {
                    placementTmpl = new Rectangle(1, 1, fullTemplateImg.Width - 2,
                        fullTemplateImg.Height - 2);
                }

                using (Image<Gray, byte> templateImg = fullTemplateImg.Copy(placementTmpl))
                {
                    // rho and gamma hold heights and widths: rho0 and gamma0 for the source, rho
                    // and gamma for the trimmed template.
                    var rho0 = _bwSource.Height;
                    var gamma0 = _bwSource.Width;
                    var rho = templateImg.Height;
                    var gamma = templateImg.Width;

                    // scan every scale
                    Image<Gray, float> matching = null;
                    try
                    {
                        foreach (var scale in scaleSmall)
                        {
                            var target = new
                            {
                                gamma = gamma * scale,
                                rho = rho * scale,
                            };
                            // Downscales that would shrink the template below 10 pixels on a side
                            // or 100 pixels of area are skipped; scales of 1 or more are never
                            // skipped by this test.
                            if ((target.gamma * target.rho < 10 * 10 || target.gamma < 10 || target.rho < 10) &&
                                scale < 1)
                                continue;

                            // A scaled template larger than the source cannot fit anywhere in it.
                            if (target.gamma > gamma0 || target.rho > rho0)
                                continue;

                            // firstScale shrinks both images so that the scaled template is about
                            // 40 pixels on one side, capped at 1. For example, a 200x100 template
                            // at scale 1 gives max(40/200, 40/100) = 0.4, so it becomes 80x40 and
                            // the source shrinks to 40%.
                            var firstScale = Math.Max(Math.Min(40, gamma) / 1.0 / target.gamma,
                                                      Math.Min(40, rho) / 1.0 / target.rho);
                            firstScale = Math.Min(firstScale, 1.0);

                            using (var sourceResized = _bwSource.Resize(firstScale, Inter.Cubic))
                            {
                                using (var templateResized = templateImg.Resize(scale * firstScale, Inter.Cubic))
                                {
                                    if (sourceResized.Width < templateResized.Width ||
                                        sourceResized.Height < templateResized.Height)
                                    {
                                        continue;
                                    }

                                    // The coarse match on the shrunk pair gives only an
                                    // approximate position, which the fine pass below refines.
                                    matching?.Dispose();
                                    matching = sourceResized.MatchTemplate(templateResized, TemplateMatchingType.CcoeffNormed);

                                    double maxVal;
                                    Point maxLoc;
                                    MinMax(matching, out maxVal, out maxLoc);

                                    var templateResizedHeight = templateResized.Height;
                                    var templateResizedWidth = templateResized.Width;
                                    var sourceResizedHeight = sourceResized.Height;
                                    var sourceResizedWidth = sourceResized.Width;

                                    // Choose overscan
                                    var placement = new
                                                    {
                                                        x1 = Math.Max((int)(maxLoc.X - templateResizedWidth * overscan), 0),
                                                        y1 = Math.Max((int)(maxLoc.Y - templateResizedHeight * overscan), 0)
                                                    };

                                    // The window starts overscan template-widths left of and above
                                    // the coarse peak, clamped at 0. It spans the template size
                                    // times (1 + 2 * overscan), clamped to the shrunk source's
                                    // edge, so it can be smaller near borders.
                                    var placementEnd = new
                                               {
                                                   x2 = Math.Min(placement.x1 + (int)(templateResizedWidth * (1 + 2 * overscan)), sourceResizedWidth),
                                                   y2 = Math.Min(placement.y1 + (int)(templateResizedHeight * (1 + 2 * overscan)), sourceResizedHeight)

                                               };

                                    // scan scales of loc
                                    using (var img = sourceResized.Copy(new Rectangle(placement.x1, placement.y1, placementEnd.x2 - placement.x1, placementEnd.y2 - placement.y1)))
                                    {
                                        // h and w bound the fine template sizes, since a template
                                        // taller or wider than the window cannot be matched in it.
                                        var h = placementEnd.y2 - placement.y1;
                                        var w = placementEnd.x2 - placement.x1;

                                        foreach (var temp_scale in scaleTpl)
                                        {
                                            // dW and dH try each size from one pixel smaller to
                                            // one pixel larger in each direction around the
                                            // rounded size.
                                            foreach (var dW in Enumerable.Range(-1, 3))
                                            {
                                                foreach (var dH in Enumerable.Range(-1, 3))
                                                {
                                                    // H and W are the template size in shrunk-image
                                                    // pixels for this coarse scale, fine factor and
                                                    // pixel offset, based on the trimmed template's rho
                                                    // and gamma.
                                                    var H = (int)Math.Floor(scale * firstScale * temp_scale * rho + dH);
                                                    var W = (int)Math.Floor(scale * firstScale * temp_scale * gamma + dW);

                                                    // Pixel offsets are tried only while one extra pixel
                                                    // changes the area by at least 2%: at 100x100 the
                                                    // ratio 101*101/10000 = 1.0201 keeps them, and at
                                                    // 101x101 the ratio 1.0198 leaves only the zero
                                                    // offset.
                                                    if ((((H + 1) * (W + 1)) / (1.0 * H * W)) < 1.02 && !(dW == 0 && dH == 0))
                                                    {
                                                        continue;
                                                    }

                                                    // Sizes under 10 pixels a side or 100 pixels of
                                                    // area, or larger than the window, are not tried.
                                                    if (H * W < 10 * 10 || H < 10 || W < 10 || H > h || W > w)
                                                    {
                                                        continue;
                                                    }

                                                    using (var imgTemp = templateImg.Resize(W, H, Inter.Cubic))
                                                    {
                                                        if (img.Width < imgTemp.Width || img.Height < imgTemp.Height)
                                                        {
                                                            continue;
                                                        }

                                                        matching?.Dispose();
                                                        matching = img.MatchTemplate(imgTemp, TemplateMatchingType.CcoeffNormed);

                                                        MinMax(matching, out maxVal, out maxLoc);

                                                        // Only a strictly higher score replaces the best, so
                                                        // among equal scores the earliest candidate, the
                                                        // scale nearest 1, wins.
                                                        if (maxVal > bestScore)
                                                        {
                                                            // Maps the peak back to source pixels by adding the
                                                            // window offset and undoing firstScale: a peak at
                                                            // x=5 in a window starting at 30, with firstScale
                                                            // 0.4, gives x = 35 / 0.4 = 87.
                                                            int loc_x = (int)((maxLoc.X + placement.x1) / firstScale);
                                                            int loc_y = (int)((maxLoc.Y + placement.y1) / firstScale);
                                                            int ww = (int)(imgTemp.Width / firstScale);
                                                            int hh = (int)(imgTemp.Height / firstScale);

                                                            // store better loc
                                                            bestRectangle = new Rectangle(loc_x, loc_y, ww, hh);
                                                            bestScore = maxVal;
                                                            // bestScale records the coarse sweep scale, not the
                                                            // fine factor or pixel offset that produced the
                                                            // score.
                                                            bestScale = scale;
                                                            // The early-stop bar sits three quarters of the way
                                                            // from threshold to 1, so threshold 0.8 needs a
                                                            // score above 0.95. This break leaves only the
                                                            // innermost loop, and the same test after the using
                                                            // blocks stops the scale sweep.
                                                            if (bestScore > (1.0 - threshold) * 0.75 + threshold)
                                                            {
                                                                //founded close enough
                                                                break; //end
                                                            }
                                                        } //if (maxVal > bestScore)                                                
                                                    }
                                                }
                                            }
                                        } // foreach (var temp_scale in scaleTpl)
                                    }
                                } // using (var templateResized = templateImg.Resize(scale * firstScale, Inter.Cubic))
                            } // using (var sourceResized = _bwSource.Resize(firstScale, Inter.Cubic))
                            if (bestScore > (1.0 - threshold) * 0.75 + threshold)
                            {
                                //founded close enough
                                break; //end
                            }
                        } // foreach (var scale in scaleSmall)
                    }
                    finally
                    {
                        // Disposes the final score map; each earlier one is disposed before
                        // matching is reassigned.
                        matching?.Dispose();
                    }
                }
            }

            // A score equal to threshold does not count; on failure the images are dumped when a
            // dump folder is configured, and the list is returned empty.
            if (bestScore > threshold)
            {
                templateMatches.Add(new TemplateMatch(bestRectangle, bestScore, bestScale));
            }
            else
            {
                DumpImages(template, _bwSource);
            }

            return templateMatches;
        }

        private void DumpImages(Bitmap template, Image<Gray, byte> bwSource)
        {
            // Reads the ImageDumpLocation app setting; when it is missing or empty, nothing is
            // written.
            var dumpPath = ConfigurationManager.AppSettings["ImageDumpLocation"];
            if (string.IsNullOrEmpty(dumpPath))
            {
                return;
            }

            // A new GUID subfolder per call keeps dumps from overwriting each other; the template
            // is saved as PNG in colour, and the grayscale source is saved in the same folder.
            string folderPath = Path.Combine(dumpPath, Guid.NewGuid().ToString());
            Directory.CreateDirectory(folderPath);

            template.Save(Path.Combine(folderPath, "template.png"), ImageFormat.Png);
            bwSource.Save(Path.Combine(folderPath, "bwSource.png"));
        }

        /// <summary>
        /// Unwraps the UiImage and delegates to the Bitmap overload.
        /// </summary>
        internal Rectangle Find(UiImage target, double accuracy, bool fastSearch = true)
        {
            return Find(target.Bitmap, accuracy, fastSearch);
        }

        /// <summary>
        /// Runs the rectangle search capped at one match with scaled search on. When nothing
        /// reaches accuracy, FirstOrDefault yields Rectangle.Empty, so callers must test for that
        /// value.
        /// </summary>
        internal Rectangle Find(Bitmap template, double accuracy, bool fastSearch = true)
        {
            if (template == null)
            {
                throw new ArgumentException("Template image cannot be empty!");
            }

            // The first result is also the closest, i.e. the best case
            return FindAll(template, accuracy, 1, fastSearch, true).FirstOrDefault();
        }

        /// <summary>
        /// Emgu's MinMax reports one value and location per channel; only the first is kept, and
        /// for the single-channel score maps used here that is the whole result.
        /// </summary>
        private static void MinMax<TColor>(Image<TColor, float> image, out double maxVal, out Point maxLoc) where TColor : struct, IColor
        {
            double[] minVal;
            Point[] minLoc;
            double[] maxValue;
            Point[] maxLocation;

            image.MinMax(out minVal, out maxValue, out minLoc, out maxLocation);
            maxVal = maxValue.FirstOrDefault();
            maxLoc = maxLocation.FirstOrDefault();
        }
    }
}
