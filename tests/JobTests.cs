/*
 * Tests the widget end to end through the reflection helpers in Ui. Each test runs on its own STA
 * thread through Ui.Run. Where nvidia-smi matters, Ui.Smi sets PATH and the readings file before a
 * form is built. The test then pumps messages so the form's timers fire, and reads private fields
 * or a bitmap of the client area. Tests that check the saved position delete that file first, so
 * whatever is there afterwards was written by the form.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class JobTests {
    [Fact]
    public void MainPacesTheMetersAndNvidiaSmiByItsArgument() {
        // The argument is in seconds and sets both the CPU timer and nvidia-smi's -lms period: "5"
        // gives 5000 ms, while "0" and "61" both come out as 1000 ms.
        foreach (var c in new[] { Tuple.Create("5", 5000), Tuple.Create("0", 1000), Tuple.Create("61", 1000) }) {
            Ui.Run(() => {
                Ui.Smi(Path.Combine(Ui.Stubs, "readings.csv"));
                int cpu = 0;
                string smi = null;
                // Main blocks in its message loop until the form closes, so the check has to run
                // from a WinForms timer on the same thread, 500 ms after the loop starts.
                var look = new System.Windows.Forms.Timer { Interval = 500 };
                look.Tick += delegate {
                    look.Stop();
                    Form form = Application.OpenForms[0];
                    cpu = Ui.Get<System.Windows.Forms.Timer>(form, "cpuTimer").Interval;
                    smi = Ui.Get<Process>(form, "smi").StartInfo.Arguments;
                    // Closing the form ends Main's loop, so the Call below returns and the asserts
                    // can run.
                    form.Close();
                };
                look.Start();
                // The cast makes the string array one argument; left uncast, it would become the
                // params array itself and Main would get a bare string.
                Ui.Call(null, "Main", (object)new[] { c.Item1 });
                Assert.Equal(c.Item2, cpu);
                Assert.EndsWith("-lms " + c.Item2, smi);
            });
        }
    }

    [Fact]
    public void NvidiaSmiLinesSetTheGpuMeters() {
        string readings = Path.Combine(Ui.Dir, "readings.csv");
        // Worked numbers: 240.4 of 250 W lights 10 blocks, 12288 of 24576 MiB reads 12.0 of 24 GB
        // and lights 5, and 65°C lights 6 on the 30 to 90 scale.
        File.WriteAllText(readings, "240.4, 250.00, 12288, 24576, 65\n[N/A], [N/A], 6144, 0, 70\n");
        Ui.Run(() => {
            Ui.Smi(readings);
            // A two-second period keeps the second line from arriving before the first is checked.
            Form form = Ui.New(2);
            form.Show();
            Ui.Pump(1500, () => Ui.Get<double>(form, "watts") == 240.4);
            Bitmap shot = Ui.Draw(form);
            Assert.True(Ui.Readout(form, shot, 0, "240W", "of 250W"));
            Assert.True(Ui.Readout(form, shot, 1, "12.0", "of 24 GB"));
            Assert.True(Ui.Readout(form, shot, 2, "65°C", "GPU temp"));
            Assert.Equal(new[] { 10, 5, 6 }, new[] { 0, 1, 2 }.Select(j => Ui.Lit(shot, Ui.GpuX(j))));

            // After the [N/A] line the power reads "…", but the captions keep 250W and 24 GB even
            // though that line gives a total of 0.
            Ui.Pump(3000, () => double.IsNaN(Ui.Get<double>(form, "watts")));
            shot = Ui.Draw(form);
            Assert.True(Ui.Readout(form, shot, 0, "…", "of 250W"));
            Assert.True(Ui.Readout(form, shot, 1, "6.0", "of 24 GB"));
            Assert.True(Ui.Readout(form, shot, 2, "70°C", "GPU temp"));
        });
    }

    [Fact]
    public void WithoutNvidiaSmiItSaysSoAndRuns() {
        Ui.Run(() => {
            // A null readings file leaves only the temp directory on PATH, so nvidia-smi cannot be
            // found.
            Form form = Ui.Shown(null);
            Ui.Pump(1200);
            Assert.False(form.IsDisposed);
            Bitmap shot = Ui.Draw(form);
            Assert.True(Ui.Shows(shot, new Rectangle(8, 0, 201, 38), g => {
                using (var dim = new SolidBrush(Ui.Get<Color>(null, "Dim")))
                    g.DrawString("no nvidia-smi", Ui.Get<Font>(form, "captionFont"), dim, 8, 12);
            }));
        });
    }

    [Fact]
    public void EachThreadGetsAMeterLitByItsLoad() {
        bool busy = true;
        // One busy thread per logical processor, so every core's load should pass one half.
        var spinners = Enumerable.Range(0, Environment.ProcessorCount)
            .Select(_ => new Thread(() => { while (busy) { } })).ToList();
        spinners.ForEach(t => t.Start());
        try {
            Ui.Run(() => {
                Form form = Ui.Shown(null);
                Ui.Pump(1300);
                double[] load = Ui.Get<double[]>(form, "load");
                Assert.Equal(Environment.ProcessorCount, load.Length);
                Bitmap shot = Ui.Draw(form);
                for (int i = 0; i < load.Length; i++) {
                    Assert.True(load[i] > 0.5, "core " + i + " read " + load[i]);
                    Assert.True(Ui.Lit(shot, Ui.CoreX(i)) >= 5);
                }
            });
        } finally { busy = false; }
    }

    // The form's own mouse events, with the pointer 10, 5 into the window.
    private static void Mouse(Form form, string what, MouseButtons button) {
        // Call searches up from PerfWidget's type to the declaring base class, so the protected
        // handler is invoked directly.
        Ui.Call(form, what, new MouseEventArgs(button, 1, 10, 5, 0));
    }

    [Fact]
    public void DraggingMovesTheWindowAndTheNextStartTakesItsPlace() {
        Ui.Run(() => {
            File.Delete(Ui.PosFile);
            Form form = Ui.Shown(null);
            Point start = form.Location;
            // A right-button press and move must leave the window where it is.
            Cursor.Position = new Point(400, 300);
            Mouse(form, "OnMouseDown", MouseButtons.Right);
            Mouse(form, "OnMouseMove", MouseButtons.Right);
            Assert.Equal(start, form.Location);

            Mouse(form, "OnMouseDown", MouseButtons.Left);
            Mouse(form, "OnMouseMove", MouseButtons.Left);
            // The window follows the cursor less the 10, 5 grab point: 400 − 10, 300 − 5.
            Assert.Equal(new Point(390, 295), form.Location);
            Ui.Pump(2500);   // the keeper leaves a drag alone
            Assert.Equal(new Point(390, 295), form.Location);
            Mouse(form, "OnMouseUp", MouseButtons.Left);
            Assert.Equal("390,295", File.ReadAllText(Ui.PosFile));

            Rectangle screen = Screen.PrimaryScreen.Bounds, area = Screen.PrimaryScreen.WorkingArea;
            // Writes a saved place and returns where a freshly built form puts itself.
            Func<string, Point> next = pos => {
                File.WriteAllText(Ui.PosFile, pos);
                using (Form again = Ui.New()) return again.Location;
            };
            Size size = form.Size;
            Point fallback = new Point(area.Right - size.Width - 20, area.Top + 20);
            Assert.Equal(new Point(390, 295), next("390,295"));
            // A place hanging 10 px past the screen edge is pulled back so the whole window fits
            // the full screen bounds.
            Assert.Equal(new Point(screen.Right - size.Width, screen.Bottom - size.Height),
                next((screen.Right - 10) + "," + (screen.Bottom - 5)));
            // A place far off screen and text that does not parse both give 20 px in from the
            // working area's top right.
            Assert.Equal(fallback, next("-5000,-5000"));
            Assert.Equal(fallback, next("here"));
        });
    }

    [Fact]
    public void TheKeeperPutsAMovedWindowBack() {
        Ui.Run(() => {
            Form form = Ui.Shown(null);
            Point wanted = form.Location;
            form.Location = new Point(50, 60);
            Assert.Equal(new Point(50, 60), form.Location);
            // Moving the window in code takes effect at once; the keeper must put it back within
            // three seconds.
            Ui.Pump(3000, () => form.Location == wanted);
            Assert.Equal(wanted, form.Location);
        });
    }

    [Fact]
    public void CloseFromTheMenuSavesThePlaceAndEndsNvidiaSmi() {
        Ui.Run(() => {
            Form form = Ui.Shown(Path.Combine(Ui.Stubs, "readings.csv"));
            Process smi = Ui.Get<Process>(form, "smi");
            Point wanted = form.Location;
            File.Delete(Ui.PosFile);
            form.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Close").PerformClick();
            Ui.Pump(300);
            Assert.True(form.IsDisposed);
            Assert.Equal(wanted.X + "," + wanted.Y, File.ReadAllText(Ui.PosFile));
            // The nvidia-smi process must have exited, not merely been left behind.
            Assert.True(smi.WaitForExit(3000));
        });
    }
}
