/*
 * Implements the image processor's pixel operations on the base class's Image bitmap to prepare
 * images for OCR. Each operation locks the bitmap, copies its rows, stride padding included, into
 * a managed byte array and works there. It then either copies the result back into the same bitmap
 * (Invert, RemoveLines, Sharpen) or builds a new bitmap, disposes the old one and assigns the new
 * one to Image (Binarize, Grayscale, Scale, and Deskew when it rotates). Format checks fix an
 * order: Grayscale yields the 8-bit indexed image that Deskew, Sharpen, Scale and Binarize
 * require, and Binarize yields the 1-bit image RemoveLines requires.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace UiPath.Vision.OCR.Preprocess
{
    internal class LegacyPreprocessor : BaseImageProcessor
    {
        private const double HighPassFilterLambda = 2.0;

        private const double GRAYSCALE_BLUE_FACTOR = 0.11;
        private const double GRAYSCALE_GREEN_FACTOR = 0.59;
        private const double GRAYSCALE_RED_FACTOR = 0.30;

        /// <summary>
        /// The minimum acceptable scale factor for images used with tesseract 
        /// </summary>
        private const int TESS_MIN_SCALE = 1;

        /// <summary>
        /// The maximum supported scale factor
        /// </summary>
        private const int TESS_MAX_SCALE = 5;

        /// <summary>
        /// Converts the 8-bit image into a new 1-bit image: a byte below threshold clears its bit
        /// and any other byte sets it, so with the default 120 a value of 119 clears and 120 sets.
        /// </summary>
        public override void Binarize(byte threshold)
        {
            if (!this.IsValid() || Image.PixelFormat != PixelFormat.Format8bppIndexed)
            {
                throw new Exception("Invalid image format");
            }

            var source = this.Image.LockBits(Rectangle.FromLTRB(0, 0, Image.Width, Image.Height), ImageLockMode.ReadOnly, Image.PixelFormat);
            var pixels = new byte[source.Stride * source.Height];
            Marshal.Copy(source.Scan0, pixels, 0, pixels.Length);

            var bitmap = new Bitmap(Image.Width, Image.Height, PixelFormat.Format1bppIndexed);
            var data = bitmap.LockBits(Rectangle.FromLTRB(0, 0, Image.Width, Image.Height), ImageLockMode.ReadWrite, bitmap.PixelFormat);

            // Bits per row of the 1-bit bitmap, padding included; pixel (i, j) is bit j * stride +
            // i, so with a Stride of 4 bytes (32 bits) pixel (5, 2) is bit 69.
            var stride = data.Stride * 8;

            var bits = new BitArray();
            // Sized to stride times height bits, the same bit count as the locked 1-bit buffer, so
            // row offsets match its layout.
            bits.SetLength(stride * data.Height);

            for (int i = 0; i < data.Width; i++)
            {
                for (int j = 0; j < data.Height; j++)
                {
                    // The source is read with the 8-bit stride, one byte per pixel, while the bit
                    // index uses the 1-bit row length.
                    if (pixels[j * source.Stride + i] < threshold)
                    {
                        bits.ClearBit(j * stride + i);
                    }
                    else
                    {
                        bits.SetBit(j * stride + i);
                    }
                }
            }
            Image.UnlockBits(source);

            Image.Dispose();

            var result = bits.Detach();
            Marshal.Copy(result, 0, data.Scan0, result.Length);

            bitmap.UnlockBits(data);

            Image = bitmap;
        }

        /// <summary>
        /// Straightens text lines on an 8-bit image: tries angles of up to 10 degrees either way in
        /// half-degree steps, keeps the one whose row profile of dark pixels is sharpest and rotates
        /// the image back by it, filling uncovered corners with white.
        /// </summary>
        public override void Deskew()
        {
            if (!this.IsValid() || Image.PixelFormat != PixelFormat.Format8bppIndexed)
            {
                throw new Exception("Invalid image format");
            }

            var source = this.Image.LockBits(Rectangle.FromLTRB(0, 0, Image.Width, Image.Height), ImageLockMode.ReadOnly, Image.PixelFormat);
            var pixels = new byte[source.Stride * source.Height];
            Marshal.Copy(source.Scan0, pixels, 0, pixels.Length);
            Image.UnlockBits(source);

            // The diagonal bounds the magnitude of the projected row y * cos - x * sin, so adding
            // it keeps every index into rows non-negative and inside its 3 * diagonal length; a
            // 300 x 400 image gives diagonal 501.
            int width = Image.Width, height = Image.Height, diagonal = (int)Math.Sqrt(width * width + height * height) + 1;
            double bestAngle = 0, bestScore = -1;

            // Steps -20 to 20 give 41 candidate angles from -10 to +10 degrees in half-degree
            // steps; step 3 is 1.5 degrees, about 0.02618 radians.
            for (int step = -20; step <= 20; step++)
            {
                var angle = step * 0.5 * Math.PI / 180;
                double sin = Math.Sin(angle), cos = Math.Cos(angle);
                var rows = new int[3 * diagonal];

                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // Bytes below 128 count as dark; the byte is a palette index, so this
                        // tracks brightness only under a gray palette such as the one Grayscale
                        // builds.
                        if (pixels[y * source.Stride + x] < 128)
                        {
                            rows[(int)Math.Round(y * cos - x * sin) + diagonal]++;
                        }
                    }
                }

                // The sum of squared row counts peaks when whole text lines fall on few rows; ties keep
                // the smaller angle, so an already straight image stays as it is.
                double score = 0;
                foreach (var count in rows)
                {
                    score += (double)count * count;
                }
                if (score > bestScore || (score == bestScore && Math.Abs(angle) < Math.Abs(bestAngle)))
                {
                    bestScore = score;
                    bestAngle = angle;
                }
            }

            // A best angle of zero leaves Image untouched, without building a new bitmap.
            if (bestAngle == 0)
            {
                return;
            }

            // New 8-bit bitmap of the same size; the old palette is copied onto it after unlocking
            // so each index keeps its colour.
            var bitmap = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
            var data = bitmap.LockBits(Rectangle.FromLTRB(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            var rotated = new byte[data.Stride * height];
            // Rotation is about the image centre, so a 200 x 100 image gives cx 100 and cy 50.
            double s = Math.Sin(bestAngle), c = Math.Cos(bestAngle), cx = width / 2.0, cy = height / 2.0;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Each output pixel takes the source pixel it came from before the skew.
                    var sx = (int)Math.Round(cx + (x - cx) * c - (y - cy) * s);
                    var sy = (int)Math.Round(cy + (x - cx) * s + (y - cy) * c);
                    // Output pixels whose source point lies outside the image get 255, white under
                    // a gray palette.
                    rotated[y * data.Stride + x] = (sx >= 0 && sx < width && sy >= 0 && sy < height)
                        ? pixels[sy * source.Stride + sx]
                        : (byte)255;
                }
            }

            Marshal.Copy(rotated, 0, data.Scan0, rotated.Length);
            bitmap.UnlockBits(data);
            bitmap.Palette = Image.Palette;
            Image.Dispose();
            Image = bitmap;
        }

        public override void Grayscale()
        {
            // Bytes per pixel from the format's bit size: 24-bit gives 3 and 32-bit gives 4, while
            // 8-bit and 1-bit give 1 and 0, which return at once and leave the image as it is.
            int BPP = System.Drawing.Image.GetPixelFormatSize(Image.PixelFormat) / 8;

            if (BPP <= 1) // Already gray
            {
                return;
            }

            var source = this.Image.LockBits(Rectangle.FromLTRB(0, 0, Image.Width, Image.Height), ImageLockMode.ReadOnly, Image.PixelFormat);
            var pixels = new byte[source.Stride * source.Height];
            Marshal.Copy(source.Scan0, pixels, 0, pixels.Length);

            var bitmap = new Bitmap(Image.Width, Image.Height, PixelFormat.Format8bppIndexed);
            var data = bitmap.LockBits(Rectangle.FromLTRB(0, 0, Image.Width, Image.Height), ImageLockMode.ReadWrite, bitmap.PixelFormat);

            var grayscale = new byte[data.Stride * data.Height];
            // The new bitmap's buffer is read first, so its row padding bytes are written back as
            // they were.
            Marshal.Copy(data.Scan0, grayscale, 0, grayscale.Length);

            int y, x, index = 0, grayIndex;

            for (y = 0; y < data.Height; y++)
            {
                for (x = 0; x < data.Width; x++)
                {
                    grayIndex = x + (y * data.Stride);
                    // Each source pixel is read as blue, green, red, the byte order of GDI+ 24-
                    // and 32-bit formats; a fourth byte, if present, is skipped.
                    index = (x * BPP) + (y * source.Stride);
                    // The weighted sum is truncated by the cast: blue 10, green 20, red 30 give
                    // 1.1 + 11.8 + 9.0 = 21.9, stored as 21.
                    grayscale[grayIndex] = (byte)((GRAYSCALE_BLUE_FACTOR * pixels[index]) +
                            (GRAYSCALE_GREEN_FACTOR * pixels[index + 1]) +
                            (GRAYSCALE_RED_FACTOR * pixels[index + 2]));
                }
            }

            Image.UnlockBits(source);

            Image.Dispose();
            Marshal.Copy(grayscale, 0, data.Scan0, grayscale.Length);

            bitmap.UnlockBits(data);

            // Palette entry n is set to gray level n, so each stored byte displays as its own
            // brightness.
            ColorPalette p = bitmap.Palette;

            for (y = 0; y < 256; y++)
            {
                p.Entries[y] = Color.FromArgb(y, y, y);
            }
            bitmap.Palette = p;
            Image = bitmap;
        }

        public override void Invert()
        {
            if (!this.IsValid())
            {
                throw new Exception("Invalid image format");
            }

            var source = this.Image.LockBits(Rectangle.FromLTRB(0, 0, Image.Width, Image.Height), ImageLockMode.ReadOnly, Image.PixelFormat);
            var pixels = new byte[source.Stride * source.Height];
            Marshal.Copy(source.Scan0, pixels, 0, pixels.Length);

            // Every byte is flipped, padding included, so for indexed formats this flips the
            // palette index: on a gray-palette 8-bit image 30 becomes 225, and on a 1-bit image
            // 255 - b equals the bitwise complement, swapping every pixel's bit.
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = (byte)(255 - pixels[i]);
            }

            Marshal.Copy(pixels, 0, source.Scan0, pixels.Length);
            Image.UnlockBits(source);
        }

        /// <summary>
        /// Fills long runs of clear bits in each row of the 1-bit image with set bits; after
        /// Binarize clear bits are pixels darker than the threshold, so long dark horizontal
        /// strokes such as table rules are erased while text strokes, whose runs are shorter, stay.
        /// </summary>
        public override void RemoveLines()
        {
            if (!this.IsValid() || Image.PixelFormat != PixelFormat.Format1bppIndexed)
            {
                throw new Exception("Invalid image format");
            }

            var source = this.Image.LockBits(Rectangle.FromLTRB(0, 0, Image.Width, Image.Height), ImageLockMode.ReadWrite, Image.PixelFormat);
            var pixels = new byte[source.Stride * source.Height];
            Marshal.Copy(source.Scan0, pixels, 0, pixels.Length);

            var offset = 0;
            var bits = new BitArray();
            // The bit index is row * Stride * 8 + column, the layout Binarize writes; offset holds
            // the first bit of the current row.
            bits.Attach(pixels, source.Stride * 8 * source.Height);

            for (int j = 0; j < source.Height; j++)
            {
                // previousSet is the column of the last set bit in this row, or -1 before any, so
                // the gap of clear bits before column i has length i - previousSet - 1.
                var previousSet = -1;

                for (int i = 0; i < source.Width; i++)
                {
                    if (bits.IsSet(offset + i))
                    {
                        // At a set bit, a preceding gap of 80 or more clear bits is filled, e.g.
                        // set bits at columns 9 and 90 with clear columns 10..89 between them (gap
                        // 80).
                        if ((i - previousSet - 1) >= 80)
                        {
                            for (int n = previousSet + 1; n < i; ++n)
                            {
                                bits.SetBit(offset + n);
                            }
                        }
                        previousSet = i;
                    }
                    // Once 80 clear bits precede column i, the gap up to and including i is
                    // filled, and this repeats on each further clear column, which is how a run
                    // continuing to the row's end is erased: with width 100 and columns 0..99
                    // clear, column 80 triggers and by column 99 all are set.
                    if ((i - previousSet - 1) >= 80)
                    {
                        for (int n = previousSet + 1; n <= i; ++n)
                        {
                            bits.SetBit(offset + n);
                        }
                    }
                }
                // Move to the next row's first bit, skipping the row's padding bits.
                offset += source.Stride * 8;
            }
            bits.Detach();

            Marshal.Copy(pixels, 0, source.Scan0, pixels.Length);
            Image.UnlockBits(source);
        }

        /// <summary>
        /// Enlarges the 8-bit image by a whole factor with the Spline's cubic interpolation,
        /// replacing Image with a bitmap intScale times wider and taller.
        /// </summary>
        public override void Scale(double scale)
        {
            int BPP = System.Drawing.Image.GetPixelFormatSize(Image.PixelFormat);
            if (!this.IsValid() || BPP != 8)
            {
                throw new Exception("Invalid image format");
            }

            // The factor is truncated: 2.7 scales by 2, 0.9 becomes 0 and throws, and 1 returns
            // without change.
            var intScale = (int)scale;
            if ((intScale < TESS_MIN_SCALE) || (intScale > TESS_MAX_SCALE))
            {
                throw new Exception("Not supported scale");
            }

            if (intScale == 1)
            {
                return;
            }

            var source = this.Image.LockBits(Rectangle.FromLTRB(0, 0, Image.Width, Image.Height), ImageLockMode.ReadOnly, Image.PixelFormat);
            var sourcePixels = new byte[source.Stride * Image.Height];
            Marshal.Copy(source.Scan0, sourcePixels, 0, sourcePixels.Length);

            var bitmap = new Bitmap(Image.Width * intScale, Image.Height * intScale, PixelFormat.Format8bppIndexed);
            var data = bitmap.LockBits(Rectangle.FromLTRB(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);

            var stride = data.Stride;
            var pixels = new byte[stride * bitmap.Height];

            var sampler = new Spline();
            // One byte per pixel because BPP is 8, so the p loop below runs once with p = 0.
            var pixelSampDist = BPP / 8;

            // With intScale n, sample 0 is the source pixel itself and samples 1..n-1 lie at
            // fractions 1/n, 2/n, and so on, towards the next pixel.
            sampler.SetNumSamples(intScale);

            // For each horizontal sample q, tmp[q * 4 .. q * 4 + 3] holds that sample taken in the
            // four neighbourhood rows; intScale 3 needs 12 entries.
            var tmp = new double[4 * intScale];

            int dest, p;

            for (int i = 0; i < source.Width; ++i)
            {
                int x_base = i * intScale;

                for (int y = 0; y < Image.Height; ++y)
                {
                    for (p = 0; p < pixelSampDist; ++p)
                    {
                        // Output rows are addressed from the bottom and source rows are read the
                        // same way below (Height - 1 - row), so the two flips cancel and the image
                        // keeps its orientation.
                        dest = (source.Height - 1 - y) * intScale * stride + x_base;
                        for (int m = 0; m < 4; ++m)
                        {
                            var tmpSplineV = new double[4];
                            // Columns i-1..i+2 and rows y-1..y+2 form the 4 x 4 neighbourhood;
                            // indices past an edge are clamped to the first or last row or column,
                            // so border pixels repeat.
                            int k_tmp = i + (-1) + p;
                            int l_tmp = y + (-1) + m;
                            if (l_tmp < 0)
                            {
                                l_tmp = 0;
                            }
                            else if (l_tmp >= source.Height)
                            {
                                l_tmp = source.Height - 1;
                            }

                            for (int n = 0; n < 4; ++n)
                            {
                                int nIcpTmpYNext = k_tmp + n;
                                if (nIcpTmpYNext < 0)
                                {
                                    nIcpTmpYNext = 0;
                                }
                                else if (nIcpTmpYNext >= source.Width)
                                {
                                    nIcpTmpYNext = source.Width - 1;
                                }

                                int nIcpTmpXNext = source.Height - 1 - l_tmp;
                                tmpSplineV[n] = (double)(sourcePixels[(nIcpTmpXNext * source.Stride + nIcpTmpYNext) * pixelSampDist]);
                            }

                            // Interpolates along neighbourhood row m, storing horizontal sample q
                            // at tmp[m + q * 4].
                            for (int q = 0; q < intScale; ++q)
                            {
                                tmp[m + q * 4] = sampler.SplineVector4(q, tmpSplineV, 0);
                            }
                        }
                        // Interpolates each horizontal sample n across the four rows; sample j = 0
                        // reproduces row m = 1, the current source row, and results are clamped to
                        // 0..255, so each source pixel yields an intScale x intScale block, 2 x 2
                        // for intScale 2.
                        for (int j = 0; j < intScale; ++j)
                        {
                            for (int n = 0; n < intScale; ++n)
                            {
                                var value = sampler.SplineVector4(j, tmp, 4 * n);
                                pixels[(dest + stride * (intScale - 1 - j) + n) * pixelSampDist + p] = VALIDATE_COLOR(value);
                            }
                        }
                    }
                }
            }
            // The palette is read before the source is disposed and then put on the new bitmap, so
            // indices keep their meaning.
            var palette = Image.Palette;
            Image.UnlockBits(source);
            Image.Dispose();
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            bitmap.UnlockBits(data);
            Image = bitmap;
            bitmap.Palette = palette;
        }

        /// <summary>
        /// Writes original + 128 - smoothed copy back into the same 8-bit bitmap, a high-pass
        /// result centred on mid-gray.
        /// </summary>
        public override void Sharpen()
        {
            var image = Image;

            if (!IsValid() || (System.Drawing.Imaging.PixelFormat.Format8bppIndexed != image.PixelFormat))
            {
                throw new Exception("Invalid input image");
            }

            double result1, result2 = 0.0, y_0, y_1;
            var source = image.LockBits(Rectangle.FromLTRB(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, image.PixelFormat);
            var pixels = new byte[source.Stride * source.Height];
            Marshal.Copy(source.Scan0, pixels, 0, pixels.Length);

            // y_0 = 1.5 - sqrt(1.25), about 0.382, and y_1 = 1 - y_0, about 0.618; because the
            // weights sum to 1, each stage r = r * y_0 + x * y_1 settles to x on a constant input.
            y_0 = (1.5 - (Math.Sqrt((1.5 * 1.5) - 1)));
            y_1 = 1.0 - y_0;
            // Smoothed values, one per pixel without stride padding, indexed i + j * Width.
            var outPixelsFloat = new double[source.Width * source.Height];
            int i, j;
            for (j = source.Height - 1; j >= 0; --j)
            {
                // Each row passes through two cascaded first-order stages (result1 feeding
                // result2) left to right and then right to left over that output, so the smoothing
                // has no net shift.
                result1 = result2 = 0;
                //  row filter... forward pass
                for (i = 0; i < source.Width; ++i)
                {
                    result1 = ((result1 * y_0) + ((double)(pixels[i + (j * source.Stride)]) * y_1));
                    result2 = ((result2 * y_0) + (result1 * y_1));
                    outPixelsFloat[i + (j * source.Width)] = result2;
                }
                //  row filter... backward pass
                for (i = source.Width - 1; i >= 0; --i)
                {
                    result1 = ((result1 * y_0) + (outPixelsFloat[i + (j * source.Width)] * y_1));
                    result2 = ((result2 * y_0) + (result1 * y_1));
                    outPixelsFloat[i + (j * source.Width)] = result2;
                }

                //  filter steady-state
                for (i = 0; i < source.Width; ++i)
                {
                    // With zero input the stages keep decaying past the row's start and their
                    // output is added back onto the first pixels until both states together drop
                    // below 1/255.
                    result1 *= y_0;
                    result2 = ((result2 * y_0) + (result1 * y_1));

                    if ((result1 + result2) < 1.0 / 255.0)
                    {
                        break;
                    }
                    outPixelsFloat[i + (j * source.Width)] += result2;
                }
            }

            // The same forward, backward and decay steps run along each column over the
            // row-smoothed values, giving a two-dimensional blur.
            for (i = 0; i < source.Width; ++i)
            {
                result1 = result2 = 0;
                //  column filter... forward pass
                for (j = source.Height - 1; j >= 0; --j)
                {
                    result1 = ((result1 * y_0) + (outPixelsFloat[i + (j * source.Width)] * y_1));
                    result2 = ((result2 * y_0) + (result1 * y_1));
                    outPixelsFloat[i + (j * source.Width)] = result2;
                }

                //  column filter... backward pass
                for (j = 0; j < source.Height; ++j)
                {
                    result1 = ((result1 * y_0) + (outPixelsFloat[i + (j * source.Width)] * y_1));
                    result2 = ((result2 * y_0) + (result1 * y_1));
                    outPixelsFloat[i + (j * source.Width)] = result2;
                }

                //  filter steady-state
                for (j = source.Height - 1; j >= 0; --j)
                {
                    result1 *= y_0;
                    result2 = ((result2 * y_0) + (result1 * y_1));
                    if ((result1 + result2) < 1.0 / 255.0)
                    {
                        break;
                    }
                    outPixelsFloat[i + (j * source.Width)] += result2;
                }
            }

            //  add 128 BIAS here
            for (j = source.Height - 1; j >= 0; --j)
            {
                for (i = 0; i < source.Width; ++i)
                {
                    // Inside a flat area the smoothed value nears the pixel, so the output nears
                    // 128, while a pixel 40 above its smoothed surroundings becomes about 168.
                    result2 = pixels[i + (j * source.Stride)];
                    result2 += 128;
                    result2 -= outPixelsFloat[i + (j * source.Width)];
                    pixels[i + (j * source.Stride)] = VALIDATE_COLOR(result2);
                }
            }
            Marshal.Copy(pixels, 0, source.Scan0, pixels.Length);
            image.UnlockBits(source);
        }

        /// <summary>
        /// Clamps to 0..255 and drops the fraction: -3.2 gives 0, 300 gives 255 and 12.9 gives 12.
        /// </summary>
        private static byte VALIDATE_COLOR(double color)
        {
            return (byte)((color < 0) ? 0 : ((color > 255) ? 255 : color));
        }

        /// <summary>
        /// Requires an Image with positive width and height; every operation here except Grayscale
        /// checks it before touching pixels.
        /// </summary>
        private bool IsValid()
        {
            return Image != null && Image.Width > 0 && Image.Height > 0;
        }
    }
}
