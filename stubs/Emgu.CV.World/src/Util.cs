// Stand-in for Emgu CV 3.x (Emgu.CV.World): Emgu.Util base class and the point vectors of Emgu.CV.Util.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Emgu.Util
{
    /// <summary>Dispose pattern shared by the stand-in's objects.</summary>
    public abstract class DisposableObject : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            DisposeObject();
            GC.SuppressFinalize(this);
        }

        protected abstract void DisposeObject();
    }
}

namespace Emgu.CV
{
    /// <summary>Marks what CvInvoke accepts; CvInvoke reads the image or the points behind it.</summary>
    public interface IInputArray { }

    public interface IOutputArray : IInputArray { }

    public interface IInputOutputArray : IOutputArray { }
}

namespace Emgu.CV.Util
{
    public class VectorOfPoint : Emgu.Util.DisposableObject, IInputOutputArray
    {
        internal List<Point> Points = new List<Point>();

        public VectorOfPoint() { }

        public VectorOfPoint(Point[] values) { Points.AddRange(values); }

        public int Size => Points.Count;

        public Point[] ToArray() => Points.ToArray();

        protected override void DisposeObject() { }
    }

    public class VectorOfVectorOfPoint : Emgu.Util.DisposableObject, IInputOutputArray
    {
        internal List<Point[]> Contours = new List<Point[]>();

        public int Size => Contours.Count;

        /// <summary>A new vector holding a copy of the contour at the index.</summary>
        public VectorOfPoint this[int index] => new VectorOfPoint(Contours[index]);

        protected override void DisposeObject() { }
    }
}
