// Stand-in for Emgu CV 3.x (Emgu.CV.World): colour types and geometric structures (Emgu.CV.Structure).
using System;
using System.Drawing;

namespace Emgu.CV
{
    /// <summary>A colour type of an image: its number of channels and its value as an OpenCV scalar.</summary>
    public interface IColor
    {
        int Dimension { get; }

        /// <summary>
        /// This stub gives an OpenCvSharp Scalar here, where Emgu CV gives its own MCvScalar
        /// struct.
        /// </summary>
        OpenCvSharp.Scalar MCvScalar { get; }
    }
}

namespace Emgu.CV.Structure
{
    public struct Gray : IColor
    {
        public Gray(double intensity) { Intensity = intensity; }

        public double Intensity { get; set; }

        public int Dimension => 1;

        public OpenCvSharp.Scalar MCvScalar => new OpenCvSharp.Scalar(Intensity);
    }

    public struct Bgr : IColor
    {
        public Bgr(double blue, double green, double red) { Blue = blue; Green = green; Red = red; }

        public double Blue { get; set; }
        public double Green { get; set; }
        public double Red { get; set; }

        public int Dimension => 3;

        public OpenCvSharp.Scalar MCvScalar => new OpenCvSharp.Scalar(Blue, Green, Red);
    }

    public struct Rgb : IColor
    {
        public Rgb(double red, double green, double blue) { Red = red; Green = green; Blue = blue; }

        public double Red { get; set; }
        public double Green { get; set; }
        public double Blue { get; set; }

        public int Dimension => 3;

        public OpenCvSharp.Scalar MCvScalar => new OpenCvSharp.Scalar(Red, Green, Blue);
    }

    public struct CircleF
    {
        public CircleF(PointF center, float radius) { Center = center; Radius = radius; }

        public PointF Center { get; set; }
        public float Radius { get; set; }
    }

    public struct RotatedRect
    {
        public RotatedRect(PointF center, SizeF size, float angle) { Center = center; Size = size; Angle = angle; }

        public PointF Center;
        public SizeF Size;
        public float Angle;

        public PointF[] GetVertices()
        {
            var points = new OpenCvSharp.RotatedRect(new OpenCvSharp.Point2f(Center.X, Center.Y), new OpenCvSharp.Size2f(Size.Width, Size.Height), Angle).Points();
            return Array.ConvertAll(points, p => new PointF(p.X, p.Y));
        }

        /// <summary>The upright rectangle around the vertices, outward to whole pixels.</summary>
        public Rectangle MinAreaRect()
        {
            var v = GetVertices();
            float minX = v[0].X, maxX = v[0].X, minY = v[0].Y, maxY = v[0].Y;
            foreach (var p in v)
            {
                minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
            }
            return new Rectangle((int)Math.Floor(minX), (int)Math.Floor(minY), (int)Math.Ceiling(maxX - minX), (int)Math.Ceiling(maxY - minY));
        }
    }

    public struct LineSegment2D
    {
        public LineSegment2D(Point p1, Point p2) { P1 = p1; P2 = p2; }

        public Point P1;
        public Point P2;

        public PointF Direction
        {
            get
            {
                int dx = P2.X - P1.X, dy = P2.Y - P1.Y;
                var length = (float)Math.Sqrt(dx * dx + dy * dy);
                return new PointF(dx / length, dy / length);
            }
        }

        /// <summary>Signed angle in degrees, in (-180, 180], from this segment's direction to the other's.</summary>
        public double GetExteriorAngleDegree(LineSegment2D otherLine)
        {
            PointF d1 = Direction, d2 = otherLine.Direction;
            var degrees = (Math.Atan2(d2.Y, d2.X) - Math.Atan2(d1.Y, d1.X)) * (180.0 / Math.PI);
            return degrees <= -180.0 ? degrees + 360 : degrees > 180.0 ? degrees - 360 : degrees;
        }
    }
}

namespace Emgu.CV.CvEnum
{
    public enum Inter { Nearest = 0, Linear = 1, Cubic = 2, Area = 3, Lanczos4 = 4 }

    public enum TemplateMatchingType { Sqdiff = 0, SqdiffNormed = 1, Ccorr = 2, CcorrNormed = 3, Ccoeff = 4, CcoeffNormed = 5 }

    public enum RetrType { External = 0, List = 1, Ccomp = 2, Tree = 3 }

    public enum ChainApproxMethod { ChainCode = 0, ChainApproxNone = 1, ChainApproxSimple = 2, ChainApproxTc89L1 = 3, ChainApproxTc89Kcos = 4 }
}
