/*
 * Checks the meter drawing rules on a form that is never shown: blocks lit per share, each block's
 * colour and the temperature scale, all read back from bitmaps.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class RuleTests {
    /// <summary>
    /// Draws one meter at x 0 into a 10 by 38 bitmap, the height Ui.Block reads.
    /// </summary>
    private static Bitmap Meter(Form form, double share) {
        var shot = new Bitmap(10, 38);
        using (Graphics g = Graphics.FromImage(shot)) Ui.Call(form, "DrawMeter", g, 0, 6, share);
        return shot;
    }

    [Fact]
    public void TheMeterLightsTheNearestTenthAndAnyShareAtLeastOne() {
        Ui.Run(() => {
            using (Form form = Ui.New()) {
                var cases = new[] { 0, double.NaN, 0.03, 0.44, 0.46, 1.5 };
                // Rounds to the nearest tenth (0.44 → 4, 0.46 → 5) and caps at 10, but 0.03 still
                // lights one, while 0 and NaN light none.
                Assert.Equal(new[] { 0, 0, 1, 4, 5, 10 }, cases.Select(s => Ui.Lit(Meter(form, s), 0)));
            }
        });
    }

    [Fact]
    public void BlocksTakeTheColourOfTheirBand() {
        Ui.Run(() => {
            using (Form form = Ui.New()) {
                // A full share lights all ten, so every band's colour can be read.
                Bitmap shot = Meter(form, 1);
                Color green = Color.FromArgb(60, 200, 90), yellow = Color.FromArgb(240, 210, 40);
                Color orange = Color.FromArgb(245, 140, 30), red = Color.FromArgb(235, 64, 52);
                // Bottom to top: five green, one yellow, two orange, two red.
                var bands = new[] { green, green, green, green, green, yellow, orange, orange, red, red };
                Assert.Equal(bands.Select(c => c.ToArgb()),
                    Enumerable.Range(0, 10).Select(i => Ui.Block(shot, 0, i).ToArgb()));
            }
        });
    }

    [Fact]
    public void TemperatureFillsFrom30To90Degrees() {
        Ui.Run(() => {
            using (Form form = Ui.New()) {
                Func<double, int> lit = temp => {
                    // Sets the private temperature field directly, then measures GPU meter 2 on a
                    // fresh drawing.
                    Ui.Set(form, "temp", temp);
                    return Ui.Lit(Ui.Draw(form), Ui.GpuX(2));
                };
                Assert.Equal(0, lit(30));
                Assert.Equal(10, lit(90));
            }
        });
    }
}
