// Stand-in for Emgu CV 3.x (Emgu.CV.World): the CvInvoke functions and PointCollection helpers that are called.
using System;
using System.Drawing;
using System.Linq;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using OpenCvSharp;
using Point = System.Drawing.Point;

namespace Emgu.CV
{
    public static class CvInvoke
    {
        /// <summary>Finds the contours of a binary image into a vector of point vectors.</summary>
        public static void FindContours(IInputOutputArray image, IOutputArray contours, IOutputArray hierarchy,
            RetrType mode, ChainApproxMethod method, Point offset = default(Point))
        {
            Cv2.FindContours(MatOf(image), out OpenCvSharp.Point[][] found, out HierarchyIndex[] _,
                (RetrievalModes)mode, (ContourApproximationModes)method, new OpenCvSharp.Point(offset.X, offset.Y));
            var target = (VectorOfVectorOfPoint)contours;
            target.Contours.Clear();
            target.Contours.AddRange(found.Select(c => c.Select(p => new Point(p.X, p.Y)).ToArray()));
        }

        public static void ApproxPolyDP(IInputArray curve, IOutputArray approxCurve, double epsilon, bool closed)
        {
            var target = (VectorOfPoint)approxCurve;
            var result = Cv2.ApproxPolyDP(PointsOf(curve), epsilon, closed);
            target.Points.Clear();
            target.Points.AddRange(result.Select(p => new Point(p.X, p.Y)));
        }

        public static double ArcLength(IInputArray curve, bool isClosed) => Cv2.ArcLength(PointsOf(curve), isClosed);

        public static double ContourArea(IInputArray contour, bool oriented = false) => Cv2.ContourArea(PointsOf(contour), oriented);

        public static Structure.RotatedRect MinAreaRect(IInputArray points)
        {
            var r = Cv2.MinAreaRect(PointsOf(points));
            return new Structure.RotatedRect(new PointF(r.Center.X, r.Center.Y), new SizeF(r.Size.Width, r.Size.Height), r.Angle);
        }

        public static Rectangle BoundingRectangle(IInputArray points)
        {
            var r = Cv2.BoundingRect(PointsOf(points));
            return new Rectangle(r.X, r.Y, r.Width, r.Height);
        }

        private static OpenCvSharp.Point[] PointsOf(IInputArray array) =>
            ((VectorOfPoint)array).Points.Select(p => new OpenCvSharp.Point(p.X, p.Y)).ToArray();

        internal static Mat MatOf(IInputArray array) => ((IImageMat)array).Mat;
    }

    /// <summary>What CvInvoke reads from an image: the pixels its operations see.</summary>
    internal interface IImageMat
    {
        Mat Mat { get; }
    }

    public static class PointCollection
    {
        /// <summary>The segments joining consecutive points; when closed, also the last point to the first.</summary>
        public static LineSegment2D[] PolyLine(Point[] points, bool closed)
        {
            var count = closed ? points.Length : points.Length - 1;
            var segments = new LineSegment2D[Math.Max(count, 0)];
            for (int i = 0; i < segments.Length; i++)
                segments[i] = new LineSegment2D(points[i], points[(i + 1) % points.Length]);
            return segments;
        }
    }
}
