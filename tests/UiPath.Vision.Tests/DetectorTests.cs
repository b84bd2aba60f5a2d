/*
 * Draws synthetic screens with Pictures and checks template matching and shape detection on them.
 * ImageDetector tests place a drawn button at known rectangles, at its own size or scaled, and
 * compare what is found within a pixel tolerance. ShapeDetector tests either detect drawn shapes
 * or fill its lists by hand to check the filtering steps alone. The detection tests are async and
 * run their work on a pool thread, because xUnit applies a Timeout only to async tests.
 */
using System;
using System.Drawing;
using System.Linq;
using UiPath.Vision.Detectors;
using UiPath.Vision.Shapes;
using System.Threading.Tasks;
using Xunit;

namespace UiPath.Vision.Tests
{
    public class ImageDetectorTests
    {
        /// <summary>
        /// Passes when each of X, Y, Width and Height differs by at most tolerance. For example,
        /// expected (230,170,60,40) and found (232,169,60,41) pass with the default of 3.
        /// </summary>
        private static void Near(Rectangle expected, Rectangle actual, int tolerance = 3)
        {
            Assert.True(Math.Abs(expected.X - actual.X) <= tolerance && Math.Abs(expected.Y - actual.Y) <= tolerance &&
                        Math.Abs(expected.Width - actual.Width) <= tolerance && Math.Abs(expected.Height - actual.Height) <= tolerance,
                $"expected {expected}, found {actual}");
        }

        [Fact(Timeout = 60000)]
        public async Task FindsATemplateInAScreenshot()
        {
            await Task.Run(() =>
            {
                using (var button = Pictures.Button())
                using (var screen = Pictures.Screen(400, 300, (button, new Rectangle(230, 170, 60, 40))))
                using (var target = new UiImage(new Bitmap(button)))
                using (var detector = new ImageDetector(screen))
                {
                    // The button is drawn at its own 60x40 size, so a plain match at threshold 0.9
                    // should return its exact place.
                    Near(new Rectangle(230, 170, 60, 40), detector.Find(target, 0.9));
                }
            });
        }

        [Fact(Timeout = 60000)]
        public async Task TemplateShownLargerIsFoundOnlyByTheScaledSearch()
        {
            await Task.Run(() =>
            {
                // The button is drawn at 75x50, 1.25 times the template size.
                using (var button = Pictures.Button())
                using (var screen = Pictures.Screen(400, 300, (button, new Rectangle(100, 80, 75, 50))))
                using (var detector = new ImageDetector(screen))
                {
                    // With the last flag false the search finds nothing; with it true the scaled
                    // search finds the single copy.
                    Assert.Empty(detector.FindAll(button, 0.9, 127, true, false));
                    var found = detector.FindAll(button, 0.9, 127, true, true);
                    Near(new Rectangle(100, 80, 75, 50), Assert.Single(found), 4);
                }
            });
        }

        [Fact(Timeout = 60000)]
        public async Task ReturnsAtMostMaxMatchesBestFirst()
        {
            await Task.Run(() =>
            {
                using (var button = Pictures.Button())
                using (var screen = Pictures.Screen(400, 300,
                    (button, new Rectangle(20, 20, 60, 40)), (button, new Rectangle(200, 50, 60, 40)), (button, new Rectangle(120, 220, 60, 40))))
                using (var detector = new ImageDetector(screen))
                {
                    // Three copies at template size, and all of them pass 0.95.
                    var all = detector.FindAll(button, 0.95, 127, true, true);
                    // Sorting by X makes the check independent of the order of the matches.
                    Assert.Equal(new[] { 20, 120, 200 }, all.Select(r => r.X).OrderBy(x => x));
                    // The third argument caps the count: with 2, only two of the three copies come
                    // back.
                    Assert.Equal(2, detector.FindAll(button, 0.95, 2, true, true).Count);
                }
            });
        }

        [Fact(Timeout = 60000)]
        public async Task MultiScaleSearchReturnsTheBestMatchAboveTheThreshold()
        {
            await Task.Run(() =>
            {
                // The screen below holds the button at 90x60, 1.5 times the template, hence the
                // expected Scale range of 1.3 to 1.7.
                using (var button = Pictures.Button())
                using (var blank = Pictures.Screen(400, 300))
                using (var screen = Pictures.Screen(400, 300, (button, new Rectangle(150, 100, 90, 60))))
                using (var detector = new ImageDetector(screen))
                using (var nothing = new ImageDetector(blank))
                {
                    var match = Assert.Single(detector.FindAll(button, 0.8, 1, 1.0));
                    Assert.InRange(match.Scale, 1.3, 1.7);
                    Near(new Rectangle(151, 101, 87, 57), match.Rectangle, 5);
                    // On the blank screen no match reaches 0.8, so the list is empty.
                    Assert.Empty(nothing.FindAll(button, 0.8, 1, 1.0));
                }
            });
        }
    }

    public class ShapeDetectorTests
    {
        [Fact(Timeout = 60000)]
        public async Task FindsRectanglesAndCircles()
        {
            await Task.Run(() =>
            {
                using (var screen = new Bitmap(300, 200))
                {
                    using (var g = Graphics.FromImage(screen))
                    using (var pen = new Pen(Color.Black, 2))
                    {
                        g.Clear(Color.White);
                        // A 120x60 outline drawn with a 2 px pen.
                        g.DrawRectangle(pen, 20, 20, 120, 60);
                        // A 16x16 circle at (200,120), so its centre is (208,128) and its radius
                        // 8, inside the 5 to 12 range searched below.
                        g.DrawEllipse(pen, 200, 120, 16, 16);
                    }
                    using (var detector = new ShapeDetector(screen))
                    {
                        detector.FindRectangles();
                        detector.FilterRectangles();
                        Assert.Contains(detector.Rectangles, r => Math.Abs(r.X - 20) <= 5 && Math.Abs(r.Y - 20) <= 5 && Math.Abs(r.Width - 120) <= 8);
                        // No rectangle may lie within the 30x30 area around the circle, so the
                        // circle is not reported as a box.
                        Assert.DoesNotContain(detector.Rectangles, r => new Rectangle(195, 115, 30, 30).Contains(r));

                        detector.FindCircles(minRadius: 5, maxRadius: 12);
                        Assert.Contains(detector.Circles, c => Math.Abs(c.Center.X - 208) <= 3 && Math.Abs(c.Center.Y - 128) <= 3);
                    }
                }
            });
        }

        [Fact]
        public void FilterRectanglesDropsNearCopiesAndKeepsSmallerInnerBoxes()
        {
            // The 10x10 bitmap only satisfies the constructor; the lists are filled by hand.
            using (var detector = new ShapeDetector(new Bitmap(10, 10)))
            {
                foreach (var r in new[] { new Rectangle(10, 10, 90, 30), new Rectangle(10, 10, 100, 80), new Rectangle(30, 30, 40, 20), new Rectangle(11, 12, 100, 80) })
                    detector.Rectangles.Add(r);
                detector.FilterRectangles();
                // The box offset by (1,2) from the 100x80 box is dropped, and so is the 90x30 box
                // sharing its top-left corner. The 40x20 box well inside it stays, and the
                // survivors keep their input order.
                Assert.Equal(new[] { new Rectangle(10, 10, 100, 80), new Rectangle(30, 30, 40, 20) }, detector.Rectangles);
            }
        }

        [Fact]
        public void FilterCirclesDropsDotsOnRectangleEdgesAndKeepsCirclesInside()
        {
            using (var detector = new ShapeDetector(new Bitmap(10, 10)))
            {
                detector.Rectangles.Add(new Rectangle(0, 0, 100, 100));
                detector.Circles.Add(new Circle(50, 50, 10));
                // Centre (100,50) lies on the rectangle's right edge at x = 100, so this circle is
                // dropped, while the one at (50,50) is kept.
                detector.Circles.Add(new Circle(100, 50, 5));
                detector.FilterCircles();
                Assert.Equal(new[] { new Circle(50, 50, 10) }, detector.Circles);
            }
        }
    }
}
