/*
 * Drives the image preprocessors through an attach, apply and detach cycle and checks the pixels
 * they hand back. Pixels copies the gray levels of an 8-bit indexed bitmap into a row-by-column
 * array. LongestDarkRow counts the values below 128 on each row and takes the largest count, which
 * rises once tilted strokes are made level. One processor instance is reused: each step detaches
 * its result before the next image is attached. The slow tests run their work inside Task.Run, so
 * the Fact's 60-second timeout can apply to an async test.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using UiPath.Vision.OCR.Preprocess;
using System.Threading.Tasks;
using Xunit;

namespace UiPath.Vision.Tests
{
    public class PreprocessTests
    {
        /// <summary>Gray levels of an 8-bit indexed image, row by row.</summary>
        private static byte[,] Pixels(Bitmap image)
        {
            // The byte-per-pixel read below is only right for 8-bit indexed data, so any other
            // format fails here before anything is read.
            Assert.Equal(PixelFormat.Format8bppIndexed, image.PixelFormat);
            var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, image.PixelFormat);
            // Stride is the padded byte length of one row and can exceed Width, so the buffer
            // holds Stride times Height bytes.
            var bytes = new byte[data.Stride * image.Height];
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            image.UnlockBits(data);
            var result = new byte[image.Height, image.Width];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                    result[y, x] = bytes[y * data.Stride + x];
            return result;
        }

        /// <summary>The most dark pixels found on any one row.</summary>
        private static int LongestDarkRow(Bitmap image)
        {
            var p = Pixels(image);
            // GetLength(0) is the height and GetLength(1) the width; a level stroke about 200
            // pixels long gives about 200 here, while a tilted one spreads over many rows and
            // gives less.
            return Enumerable.Range(0, p.GetLength(0)).Max(y => Enumerable.Range(0, p.GetLength(1)).Count(x => p[y, x] < 128));
        }

        [Fact(Timeout = 60000)]
        public async Task LegacyDeskewStraightensTiltedLines()
        {
            await Task.Run(() =>
            {
                var processor = ImageEngine.Legacy.GetProcessor();
                processor.Attach(Pictures.TiltedLines());
                // The grayscale step runs and is detached on its own, so the deskew below starts
                // from 8-bit data, which LongestDarkRow also needs.
                processor.Apply(new IAlgorithm[] { new GenericAlgorithm(AlgorithmType.Grayscale) });
                var before = processor.Detach();
                // Before straightening, no row may hold more than 120 dark pixels; afterwards one
                // row must hold 190 to 210.
                Assert.InRange(LongestDarkRow(before), 0, 120);

                processor.Attach(before);
                processor.Apply(new GenericAlgorithm(AlgorithmType.Deskew));
                using (var straight = processor.Detach())
                    Assert.InRange(LongestDarkRow(straight), 190, 210);
            });
        }

        [Fact(Timeout = 60000)]
        public async Task DefaultProcessorDeskewsRemovesRuledLinesAndSharpens()
        {
            await Task.Run(() =>
            {
                // No Grayscale step comes first here, yet Pixels still demands 8-bit indexed
                // output from this processor's deskew.
                var processor = ImageProcessorProvider.Default.GetProcessor();
                processor.Attach(Pictures.TiltedLines());
                processor.Apply(new GenericAlgorithm(AlgorithmType.Deskew));
                using (var straight = processor.Detach())
                    Assert.InRange(LongestDarkRow(straight), 190, 210);

                // A form: a ruled line under the text goes, the text stays.
                var form = Pictures.Text("Ab");
                // A black band 2 pixels high covers rows 60 and 61 across the full width.
                using (var g = Graphics.FromImage(form))
                    g.FillRectangle(Brushes.Black, 0, 60, form.Width, 2);
                processor.Attach(form);
                processor.Apply(new GenericAlgorithm(AlgorithmType.RemoveLines));
                using (var clean = processor.Detach())
                {
                    // Some dark pixels must remain (the text), but no row may reach 60 of them,
                    // and row 61 at column 200, inside the band, must turn light.
                    Assert.InRange(LongestDarkRow(clean), 1, 60);
                    Assert.True(Pixels(clean)[61, 200] > 128);
                }

                // A step from gray 100 to 200: each side of the edge moves away from the other.
                var step = new Bitmap(20, 20);
                using (var g = Graphics.FromImage(step))
                {
                    g.Clear(Color.FromArgb(100, 100, 100));
                    // Columns 10 to 19 become gray 200, and columns 0 to 9 stay at 100.
                    g.FillRectangle(new SolidBrush(Color.FromArgb(200, 200, 200)), 10, 0, 10, 20);
                }
                processor.Attach(step);
                processor.Apply(new GenericAlgorithm(AlgorithmType.Sharpen));
                using (var sharp = processor.Detach())
                {
                    var p = Pixels(sharp);
                    // Column 9 must fall below 90 and column 10 rise above 210, while column 3,
                    // away from the edge, stays within 5 of 100.
                    Assert.True(p[10, 9] < 90 && p[10, 10] > 210 && Math.Abs(p[10, 3] - 100) < 5);
                }
            });
        }

        [Fact]
        public void LegacyStepsNeedTheirInputFormatAndAFailedStepDoesNotStopTheRest()
        {
            var processor = ImageEngine.Legacy.GetProcessor();
            processor.Attach(Pictures.Text("Ab"));
            // Binarize needs the 8-bit image Grayscale makes, so it fails here; Grayscale still runs.
            processor.Apply(new IAlgorithm[] { new BinarizeAlgorithm(), new GenericAlgorithm(AlgorithmType.Grayscale), new BinarizeAlgorithm(128) });
            // The first Binarize fails on the color input but the list goes on: Grayscale makes
            // 8-bit data and Binarize(128) turns it into the 1-bit format checked here.
            using (var result = processor.Detach())
                Assert.Equal(PixelFormat.Format1bppIndexed, result.PixelFormat);

            // Applied directly rather than through the processor's Apply list, the step's failure
            // reaches the caller; Assert.Throws matches the exact type Exception, not a subclass.
            Assert.Throws<Exception>(() => new GenericAlgorithm(AlgorithmType.Scale).Apply(processor));
        }

        [Fact]
        public void ScaleOfOneLeavesTheImageAloneAndOthersResizeIt()
        {
            var legacy = ImageEngine.Legacy.GetProcessor();
            var image = Pictures.Text("Ab", 40, 30);
            legacy.Attach(image);
            legacy.Apply(new ScaleAlgorithm(1.0));
            // A factor of 1.0 hands back the very same Bitmap instance, which Assert.Same checks
            // by reference.
            Assert.Same(image, legacy.Detach());

            // The legacy scaler takes whole factors of 1 to 5 on gray images only.
            legacy.Attach(image);
            legacy.Apply(new IAlgorithm[] { new GenericAlgorithm(AlgorithmType.Grayscale), new ScaleAlgorithm(2.5) });
            // The 40 by 30 image comes back 80 by 60, so the 2.5 factor acts as 2.
            Assert.Equal(new Size(80, 60), legacy.Detach().Size);

            // The cast gives access to Dispose, which is called at the end.
            var opencv = (OpenCVPreprocessor)ImageEngine.OpenCV.GetProcessor();
            opencv.Attach(Pictures.Text("Ab", 40, 30));
            opencv.Apply(new IAlgorithm[] { new ScaleAlgorithm(1.5), new BinarizeAlgorithm(128) });
            using (var scaled = opencv.Detach())
            {
                // 1.5 times 40 by 30 gives 60 by 45, so this scaler keeps fractional factors.
                Assert.Equal(new Size(60, 45), scaled.Size);
                // After Binarize(128), every pixel is 0 or 255, and the result still reads as
                // 8-bit indexed data.
                Assert.All(Pixels(scaled).Cast<byte>(), b => Assert.True(b == 0 || b == 255));
            }
            opencv.Dispose();
        }
    }
}
