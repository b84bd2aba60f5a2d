/*
 * Shared base for image preprocessors. A bitmap is attached, and each algorithm in a sequence
 * calls back into the processor's abstract operations. Detach then returns the bitmap and clears
 * the reference. Subclasses supply the operations and may hold the image in their own form.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UiPath.Vision.OCR.Preprocess
{
    public abstract class BaseImageProcessor : IImageProcessor
    {
        protected System.Drawing.Bitmap Image { get; set; }

        public void Apply(System.Collections.Generic.ICollection<IAlgorithm> algorithms)
        {
            foreach (var algorithm in algorithms)
                Apply(algorithm);
        }

        /// <summary>
        /// Each algorithm's exception is logged and swallowed, so one failing step does not stop
        /// the rest of the collection from running.
        /// </summary>
        public void Apply(IAlgorithm algorithm)
        {
            try { algorithm.Apply(this); }
            catch (Exception ex)
            {
                Trace.TraceError("Error applying preprocessing algoritm {0}: {1}", algorithm.Type, ex.ToString());
            }
        }
        public virtual void Attach(System.Drawing.Bitmap image)
        {
            this.Image = image;
        }

        public virtual System.Drawing.Bitmap Detach()
        {
            var temp = this.Image;
            this.Image = null;
            return temp;
        }

        public abstract void Binarize(byte threshold);

        public abstract void Deskew();

        public abstract void Grayscale();

        public abstract void Invert();

        public abstract void RemoveLines();

        public abstract void Scale(double scaleValue);

        public abstract void Sharpen();

    }
}
