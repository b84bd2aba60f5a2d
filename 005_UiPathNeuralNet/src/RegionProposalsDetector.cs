/*
 * Proposes rectangles likely to hold UI controls, using a grayscale copy of a bitmap. The
 * constructor converts the image once. DetectRegionProposals must run first to fill
 * RegionsProposals from the contours of several smoothed and binarized variants.
 * FilterRegionProposals then removes duplicates, sorts by area and can merge near-identical boxes.
 * The instance owns the grayscale image and releases it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using UiPath.NeuralNet.Extensions;

namespace UiPath.NeuralNet
{
    public class RegionProposalsDetector : IDisposable
    {
        protected Image<Gray, byte> BwSource { get; private set; }
        public IList<Rectangle> RegionsProposals { get; private set; }

        /// <summary>
        /// A null bitmap throws ArgumentException. The color copy is only needed for the conversion
        /// and is disposed right away.
        /// </summary>
        public RegionProposalsDetector(Bitmap image)
        {
            if (image == null)
            {
                throw new ArgumentException("Image cannot be empty.");
            }
            using (Image<Bgr, byte> src = new Image<Bgr, byte>(image))
            {
                BwSource = src.Convert<Gray, byte>();
            }
            RegionsProposals = new List<Rectangle>();
        }

        public void DetectRegionProposals(int cannyMin = 10, int cannyMax = 50, int thresholdLevels = 255, double maxRectangleArea = 40000, Point? location = null)
        {
            RegionsProposals.Clear();
            // Median kernel sizes 1, 3 and 5, which are odd as the median filter requires.
            for (var smoothMedianIndex = 1; smoothMedianIndex < 6; smoothMedianIndex += 2)
            {
                var smoothedBwSource = BwSource.SmoothMedian(smoothMedianIndex);
                // With the default of 255 this visits levels 0, 26, …, 234, ten passes per kernel
                // size. Level 0 uses Canny edges, dilated once to join small gaps, and every other
                // level uses a binary threshold at that gray value. One control can therefore be
                // found by many passes, leaving many near-duplicates.
                for (var thresholdLevel = 0; thresholdLevel < thresholdLevels; thresholdLevel += 26)
                {
                    using (var preprocessedSource = 
                        thresholdLevel == 0 ? smoothedBwSource.Canny(cannyMin, cannyMax).Dilate(1) : smoothedBwSource.ThresholdBinary(new Gray(thresholdLevel), new Gray(255))
                        )
                    {
                        using (var contours = new VectorOfVectorOfPoint())
                        {
                            // RetrType.List returns every contour, nested ones included, so
                            // controls inside larger panels are kept too.
                            CvInvoke.FindContours(preprocessedSource, contours, null, RetrType.List, ChainApproxMethod.ChainApproxSimple);
                            for (var contourIndex = 0; contourIndex < contours.Size; contourIndex++)
                            {
                                using (var points = contours[contourIndex])
                                {
                                    var rect = CvInvoke.BoundingRectangle(points);
                                    // Drops boxes 8 or fewer pixels wide or 12 or fewer high, and
                                    // boxes larger than maxRectangleArea (40000 is, for example,
                                    // 200×200).
                                    if (rect.Width <= 8 || rect.Height <= 12 || rect.Area() > maxRectangleArea)
                                    {
                                        continue;
                                    }
                                    // When a location is given, only boxes containing that point
                                    // are kept.
                                    if (!location.HasValue || rect.Contains(location.Value))
                                    {
                                        RegionsProposals.Add(rect);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        public IList<Rectangle> FilterRegionProposals(bool clusterize = true)
        {
            // Exact duplicates are removed and the largest boxes come first. This list replaces
            // RegionsProposals even when clusterize is false.
            RegionsProposals = RegionsProposals.Distinct().OrderByDescending(x => x.Width * x.Height) .ToList();

            if (clusterize)
            {
                var avgRegionsProposals = new List<Rectangle>();
                // Each box joins the first cluster whose four edges are all within 3 pixels of it,
                // and that cluster becomes the rounded mean of the two. A cluster can drift as
                // boxes join it, so the largest-first order affects the result.
                for (var i = 0; i < RegionsProposals.Count; i++)
                {
                    var found = false;
                    for (var j = 0; j < avgRegionsProposals.Count; j++)
                    {
                        if (RegionsProposals[i].ApproxEqual(avgRegionsProposals[j]))
                        {
                            avgRegionsProposals[j] = RectangleExtensions.Mean(RegionsProposals[i], avgRegionsProposals[j]);
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        avgRegionsProposals.Add(RegionsProposals[i]);
                    }
                }
                return avgRegionsProposals;
            }
            return RegionsProposals;
        }

        #region IDisposable implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the grayscale image is owned. Setting it to null makes a second Dispose call skip
        /// it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (BwSource != null)
                {
                    BwSource.Dispose();
                    BwSource = null;
                }
            }
        }
        #endregion
    }
}
