/*
 * Finds rectangles and circles in the grayscale image held by the base class, collecting them in
 * the public Rectangles and Circles lists. FindRectangles sweeps blur levels and binarisation
 * thresholds, so one on-screen box is usually found many times. FilterRectangles then drops
 * near-duplicate and nested copies. FilterCircles reads Rectangles, so it only removes anything
 * once rectangles have been found, and usually filtered first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;

using UiPath.Vision.Shapes;
using UiPath.Vision.Extensions;

namespace UiPath.Vision.Detectors
{
    public sealed class ShapeDetector : BaseDetector
    {
        public IList<Rectangle> Rectangles { get; private set; }
        public IList<Circle> Circles { get; private set; }

        public ShapeDetector(Bitmap image) : base(image)
        {
            Rectangles = new List<Rectangle>();
            Circles = new List<Circle>();
        }

        /// <summary>
        /// The list is cleared first, so each call replaces earlier results. With the default
        /// thresholdLevels of 255, each of the three blur sizes (1, 3, 5) runs 10 passes (t = 0,
        /// 26, …, 234), 30 contour scans in all.
        /// </summary>
        public void FindRectangles(int cannyMin = 10, int cannyMax = 50, int thresholdLevels = 255, double minRectangleArea = 50)
        {
            Rectangles.Clear();

            for (int l = 1; l < 6; l += 2)
            {
                var blurlevel = BWSource.SmoothGaussian(l);
                for (int t = 0; t < thresholdLevels; t += 26)
                {
                    // At t = 0 a dilated Canny edge map is used instead of a threshold, so
                    // outlines that no single binary cut isolates still close into contours.
                    using (var result = (t == 0) ? blurlevel.Canny(cannyMin, cannyMax).Dilate(1) : blurlevel.ThresholdBinary(new Gray(t), new Gray(255)))
                    {
                        using (var contours = new VectorOfVectorOfPoint())
                        {
                            CvInvoke.FindContours(result, contours, null, RetrType.List, ChainApproxMethod.ChainApproxSimple);

                            int count = contours.Size;
                            for (int i = 0; i < count; i++)
                            {
                                using (var contour = contours[i])
                                using (var approxContour = new VectorOfPoint())
                                {
                                    // The tolerance is 2% of the closed perimeter: a 400-pixel
                                    // outline may deviate by 8 pixels, which folds slightly ragged
                                    // edges into four corners.
                                    CvInvoke.ApproxPolyDP(contour, approxContour, CvInvoke.ArcLength(contour, true) * 0.02, true);
                                    // Only four-vertex polygons enclosing more than
                                    // minRectangleArea pass. The angle test below rejects skewed
                                    // quadrilaterals.
                                    if (approxContour.Size == 4 && CvInvoke.ContourArea(approxContour) > minRectangleArea)
                                    {
                                        bool isRectangle = true;
                                        var edges = PointCollection.PolyLine(approxContour.ToArray(), true);

                                        for (int j = 0; j < edges.Length; j++)
                                        {
                                            // Consecutive edges of the closed polyline are
                                            // compared, wrapping from the last edge to the first.
                                            // Each corner must lie within 10 degrees of a right
                                            // angle.
                                            var angle = Math.Abs(edges[(j + 1) % edges.Length].GetExteriorAngleDegree(edges[j]));
                                            if (angle < 80 || angle > 100)
                                            {
                                                isRectangle = false;
                                                break;
                                            }
                                        }

                                        // The accepted polygon's minimum-area rotated rectangle is
                                        // reduced to an axis-aligned Rectangle. Identical boxes
                                        // from different passes are all added here.
                                        if (isRectangle)
                                            Rectangles.Add(CvInvoke.MinAreaRect(approxContour).MinAreaRect());
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Circles is not cleared, so each call appends. cannyMin and cannyMax feed both the edge
        /// map and the two Hough thresholds.
        /// </summary>
        public void FindCircles(double minDistance = 15, double cannyMin = 10, double cannyMax = 10, int minRadius = 5, int maxRadius = 10)
        {
            var source = BWSource.Canny(cannyMin, cannyMax);

            // HoughCircles returns one array per channel. The gray image has one, and
            // FirstOrDefault picks it.
            var circles = source.HoughCircles(new Gray(cannyMin), new Gray(cannyMax), 1.0, minDistance, minRadius, maxRadius).FirstOrDefault();
            if (circles != null)
            {
                for (int i = 0; i < circles.Length; i++)
                    Circles.Add(new Circle(circles[i].Center, (int)Math.Round(circles[i].Radius)));
            }
        }

        public void FilterRectangles()
        {
            // Sorting by width, widest first, means that for every later j, Rectangles[i] is at
            // least as wide, so containment is tested from the larger box.
            Rectangles = Rectangles.OrderByDescending(x => x.Width).ToList();

            for (int i = 0; i < Rectangles.Count; i++)
            {
                for (int j = i + 1; j < Rectangles.Count; j++)
                {
                    if (Rectangles[i].Contains(Rectangles[j]))
                    {
                        // A contained box is dropped when it is within 15 pixels of the outer one
                        // in width or height. For example, 90×38 inside 100×40 is removed, since
                        // 100−90 = 10.
                        if (Rectangles[i].Width - Rectangles[j].Width <= 15 ||
                            Rectangles[i].Height - Rectangles[j].Height <= 15)
                        {
                            Rectangles.RemoveAt(j);
                            // Stepping j back keeps the index on the element that shifted into the
                            // removed slot.
                            j--;
                        }
                    }
                    else if (Rectangles[i].IntersectsWith(Rectangles[j]) &&
                             Rectangles[i].Location.Distance(Rectangles[j].Location, false) <= 5)
                    {
                        Rectangles.RemoveAt(j);
                        j--;
                    }
                }
            }
        }

        /// <summary>
        /// A circle is removed when any rectangle intersects its Region and either the centre lies
        /// closer than the radius to the rectangle's Location or the rectangle does not fully
        /// contain the Region. Circles that are disjoint from every rectangle, or fully inside one
        /// away from its Location, remain. With no rectangles, nothing is removed.
        /// </summary>
        public void FilterCircles()
        {
            for (int c = 0; c < Circles.Count; c++)
            {
                var remove = false;

                for (int r = 0; r < Rectangles.Count; r++)
                {
                    var isPunctuationMark = (Rectangles[r].IntersectsWith(Circles[c].Region) &&
                                            Circles[c].Center.Distance(Rectangles[r].Location, true) < Circles[c].Radius);

                    var isDot = (Rectangles[r].IntersectsWith(Circles[c].Region) && !Rectangles[r].Contains(Circles[c].Region));

                    if (isPunctuationMark || isDot)
                    {
                        remove = true;
                        break;
                    }
                }

                if (remove)
                {
                    Circles.RemoveAt(c);
                    c--;
                }
            }
        }
    }
}
