/*
 * Checks, on a drawn screen image, that region proposals cover the drawn controls and that
 * filtering merges near-duplicate boxes. It then checks that the network control detector returns,
 * for each proposal containing a point, one score per label. Form draws the screen and Around
 * compares boxes with a tolerance. Each test runs its body inside Task.Run, because xUnit applies
 * a Fact Timeout only to async tests.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using UiPath.NeuralNet;
using System.Threading.Tasks;
using Xunit;

namespace UiPath.Vision.Tests
{
    public class NeuralNetTests
    {
        /// <summary>A screen with two framed buttons of 100x30 and 80x40.</summary>
        private static Bitmap Form()
        {
            // The two buttons sit far apart on a 300x200 white canvas, so the proposals of one
            // cannot overlap the other.
            var bitmap = new Bitmap(300, 200);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.LightGray, 30, 40, 100, 30);
                // DrawRectangle with width 100 covers pixels 30 to 130, one more than the fill.
                // That is why the expected boxes below are 101x31 and 81x41, not 100x30 and 80x40.
                g.DrawRectangle(Pens.Black, 30, 40, 100, 30);
                g.FillRectangle(Brushes.LightGray, 180, 120, 80, 40);
                g.DrawRectangle(Pens.Black, 180, 120, 80, 40);
            }
            return bitmap;
        }

        /// <summary>
        /// True when every edge of r is within 3 pixels of the expected edge. For example,
        /// (31,41,100,30) against (30,40,101,31): X and Y differ by 1, both Rights are 131 and both
        /// Bottoms are 71, so it matches.
        /// </summary>
        private static bool Around(Rectangle r, Rectangle expected) =>
            System.Math.Abs(r.X - expected.X) <= 3 && System.Math.Abs(r.Y - expected.Y) <= 3 &&
            System.Math.Abs(r.Right - expected.Right) <= 3 && System.Math.Abs(r.Bottom - expected.Bottom) <= 3;

        [Fact(Timeout = 60000)]
        public async Task RegionProposalsFindControlsAndClusterNearDuplicates()
        {
            await Task.Run(() =>
            {
                using (var form = Form())
                using (var detector = new RegionProposalsDetector(form))
                {
                    detector.DetectRegionProposals();
                    // The raw count is taken before filtering, so the check below can show that
                    // filtering removed boxes.
                    var raw = detector.RegionsProposals.Count;
                    var proposals = detector.FilterRegionProposals();
                    Assert.Contains(proposals, r => Around(r, new Rectangle(30, 40, 101, 31)));
                    Assert.Contains(proposals, r => Around(r, new Rectangle(180, 120, 81, 41)));
                    Assert.True(proposals.Count < raw);
                    // Exactly one filtered box may sit near the first button, which shows that
                    // near-duplicates were merged and not only kept.
                    Assert.Equal(1, proposals.Count(r => Around(r, new Rectangle(30, 40, 101, 31))));

                    // A location narrows the proposals. The point (200,140) lies inside the second
                    // button (180 to 260, 120 to 160), so every filtered box must contain it.
                    detector.DetectRegionProposals(location: new Point(200, 140));
                    Assert.All(detector.FilterRegionProposals(), r => Assert.True(r.Contains(200, 140)));
                }
            });
        }

        [Fact(Timeout = 60000)]
        public async Task ControlDetectorScoresEveryProposalWithTheModel()
        {
            await Task.Run(() =>
            {
                // The model goes into a fresh random temp folder, and the finally block deletes
                // that folder even when an assert fails.
                var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(folder);
                var model = Path.Combine(folder, "model.dnn");
                File.WriteAllLines(model, new[] { "32 32 3", "3" });
                // Labels are keyed by class index and given out of order, with the negative class
                // at 2. Labels comes back in index order, and the expected list shows the negative
                // class reported as others.
                var meta = new NeuralNetMetaInfo { Labels = new Dictionary<int, string> { { 2, NeuralNetMetaInfo.NegativeClassName }, { 0, "button" }, { 1, "text" } } };
                try
                {
                    var detector = new NeuralNetControlDetector(model, NeuralNetModelType.CntkConvNet, meta);
                    Assert.Equal(new[] { "button", "text", "others" }, detector.Labels);
                    using (var form = Form())
                    {
                        // (60,55) lies inside the first button (30 to 130, 40 to 70), so every
                        // prediction must contain it and carry one score per label, three in all.
                        var predictions = detector.DetectControls(form, new Point(60, 55)).ToList();
                        Assert.NotEmpty(predictions);
                        Assert.All(predictions, p => { Assert.True(p.Rect.Contains(60, 55)); Assert.Equal(3, p.Predictions.Length); });
                    }
                }
                finally
                {
                    Directory.Delete(folder, true);
                }
            });
        }
    }
}
