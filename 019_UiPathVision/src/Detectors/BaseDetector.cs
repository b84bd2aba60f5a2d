/*
 * Wraps a caller's Bitmap as an 8-bit single-channel Emgu image in BWSource, for subclasses to run
 * detection on, and releases that image through the standard dispose pattern.
 */
using System;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.Structure;

namespace UiPath.Vision.Detectors
{
    public class BaseDetector : IDisposable
    {
        protected Image<Gray, byte> BWSource { get; private set; }

        protected BaseDetector(Bitmap image)
        {
            // A null bitmap is rejected before any Emgu image is built, so BWSource is never left
            // unset by a successful constructor.
            if (image == null)
            {
                throw new ArgumentException("Image cannot be empty.");
            }

            // The colour copy is only needed for the conversion and is disposed at once; BWSource
            // owns its own grayscale buffer.
            using (var source = new Image<Bgr, byte>(image))
            {
                BWSource = source.Convert<Gray, byte>();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The null check and reset make a second Dispose call a no-op.
                if (BWSource != null)
                {
                    BWSource.Dispose();
                    BWSource = null;
                }
            }
        }
    }
}
