/*
 * Shows a borderless, always-on-top window that paints three GPU meters and one meter per logical
 * processor. A timer polls the CPU performance counters. The GPU figures come from a long-running
 * nvidia-smi child process: its output lines are parsed on a background thread and handed to the
 * UI thread with BeginInvoke before they touch the fields that OnPaint reads. A second timer puts
 * the window back at its saved location and re-asserts topmost order every two seconds, except
 * during a drag. The position is read from a per-user file at startup and written on mouse-up and
 * on close, and the child process is killed on close or on process exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

// A readout that stays put: GPU watts, GPU memory and GPU temperature, each a
// 10-segment meter with its number set beside it, then one small meter per CPU
// thread. Readings stream from a single persistent nvidia-smi pipe (one NVML
// connection for many samples).
// Drag it anywhere; the place is remembered. Right-click to close.
internal class PerfWidget : Form {
    /// <summary>
    /// Arguments for SetWindowPos: the handle -1 puts the window in the topmost band, and the flags
    /// keep its position and size and leave focus where it is.
    /// </summary>
    private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOACTIVATE = 0x0010;

    /// <summary>
    /// Holds the last position as plain "x,y" text in the user's application data folder.
    /// </summary>
    private static readonly string PosFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PerfWidget.pos");

    private static readonly Color Back = Color.FromArgb(17, 17, 17);
    /// <summary>
    /// Off fills unlit blocks; Dim is used for captions and messages.
    /// </summary>
    private static readonly Color Off = Color.FromArgb(42, 42, 46);
    private static readonly Color Ink = Color.White;
    private static readonly Color Dim = Color.FromArgb(150, 150, 165);

    private const int H = 38;                // window height, CSS px
    private const int Pad = 3;               // padding above and below the meters
    private const int Blocks = 10;
    private const int GpuMeterW = 9;         // three GPU meters
    private const int TextW = 50;            // a number beside it
    private const int GpuGap = 6;
    private const int Apart = 18;            // between the two groups
    private const int CoreW = 6;             // one meter per thread
    private const int CoreGap = 2;
    private readonly float k;                // one CSS px at this monitor's scale

    /// <summary>
    /// Converts CSS px to device px with rounding; at 144 DPI k is 1.5, so S(H) gives 57.
    /// </summary>
    private int S(double v) { return (int)Math.Round(v * k); }

    private readonly int intervalMs;
    private readonly Timer cpuTimer = new Timer();
    private readonly Timer keeper = new Timer();
    private readonly Font valueFont;
    private readonly Font captionFont;
    /// <summary>
    /// Parallel arrays: load[i] is the last reading of cores[i], kept between 0 and 1.
    /// </summary>
    private readonly PerformanceCounter[] cores;
    private readonly double[] load;
    /// <summary>
    /// Both stay 0 until a positive reading arrives, and OnPaint treats 0 as unknown.
    /// </summary>
    private double wattsMax;                 // the card's power limit
    private double memTotal;
    private string gpuError;                 // set when the card can't be read
    /// <summary>
    /// Stays null if nvidia-smi could not be started.
    /// </summary>
    private Process smi;
    /// <summary>
    /// Cursor offset inside the window at mouse-down; wanted is the spot Keep restores.
    /// </summary>
    private Point grab;
    private bool dragging;
    private Point wanted;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after,
        int x, int y, int cx, int cy, uint flags);

    private PerfWidget(int seconds) {
        intervalMs = seconds * 1000;
        // Main has already called SetProcessDPIAware, so DpiX is the real scale; at 96 DPI k is 1.
        using (Graphics dpi = CreateGraphics()) k = dpi.DpiX / 96f;

        Text = "Perf Widget";
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        BackColor = Back;
        Opacity = 0.88;
        DoubleBuffered = true;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);

        valueFont = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        captionFont = new Font("Segoe UI", 7.5f);

        // One counter per logical processor, instantly readable.
        int count = Environment.ProcessorCount;
        var made = new List<PerformanceCounter>();
        try {
            for (int i = 0; i < count; i++) {
                var pc = new PerformanceCounter(
                    "Processor", "% Processor Time", i.ToString(CultureInfo.InvariantCulture), true);
                // A rate counter's first NextValue has no earlier sample to compare with, so this
                // priming read lets the first tick return a real value.
                pc.NextValue();
                made.Add(pc);
            }
        } catch (Exception) { /* fewer cores shown than real, but still usable */ }
        cores = made.ToArray();
        load = new double[cores.Length];

        // Each GPU group is 13 + 50 + 6 = 69 CSS px, so three groups are 207, less the trailing
        // gap: 201.
        int gpuW = 201;
        // With 8 threads this is 8*6 + 7*2 = 62, giving a width of 8+201+18+62+8 = 297 CSS px.
        int coresW = cores.Length == 0 ? 60 : cores.Length * CoreW + (cores.Length - 1) * CoreGap;
        ClientSize = new Size(S(8 + gpuW + Apart + coresW + 8), S(H));

        var menu = new ContextMenuStrip();
        menu.Items.Add("Close", null, delegate { Close(); });
        ContextMenuStrip = menu;

        MouseDown += OnDown;
        MouseMove += OnDrag;
        MouseUp += OnUp;

        // Must follow ClientSize, because LoadPosition clamps using Width and Height; wanted is
        // set too so Keep does not move the window.
        wanted = Location = LoadPosition();

        // Uses the same interval as nvidia-smi's -lms, so both groups refresh at one rate.
        cpuTimer.Interval = intervalMs;
        cpuTimer.Tick += delegate { ReadCores(); };
        cpuTimer.Start();

        // Another window can be placed above this one; lift it back.
        keeper.Interval = 2000;
        keeper.Tick += delegate { Keep(); };
        keeper.Start();
    }

    private void ReadCores() {
        for (int i = 0; i < cores.Length; i++) {
            try {
                // NextValue gives the average over the time since the last call, so each bar shows
                // the mean load for the last interval.
                double v = cores[i].NextValue() / 100.0;
                load[i] = Math.Max(0, Math.Min(1, v));
            } catch (Exception) { load[i] = 0; }
        }
        Invalidate();
    }

    protected override void OnShown(EventArgs e) {
        base.OnShown(e);
        // Started here, after the handle exists, because the output handler needs BeginInvoke.
        StartSmi();
    }

    private void StartSmi() {
        // With -lms, nvidia-smi keeps running and prints one CSV line per interval; nounits leaves
        // plain numbers, with memory in MiB.
        var psi = new ProcessStartInfo("nvidia-smi.exe",
            "--query-gpu=power.draw,power.limit,memory.used,memory.total,temperature.gpu " +
            "--format=csv,noheader,nounits -lms " + intervalMs) {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        try { smi = Process.Start(psi); }
        catch (Exception) {
            gpuError = "no nvidia-smi";
            Invalidate();
            return;
        }

        // Runs on a background thread: it parses here and writes fields only through BeginInvoke.
        smi.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) {
            if (e.Data == null) return;
            string[] fields = e.Data.Split(',');
            if (fields.Length < 5) return;

            double[] v = new double[5];
            for (int i = 0; i < 5; i++) {
                // A field that does not parse becomes NaN and is shown as "…".
                if (!double.TryParse(fields[i].Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out v[i])) v[i] = double.NaN;
            }
            try {
                BeginInvoke(new Action(delegate {
                    watts = v[0];
                    // The limit and total change only on positive readings, so a bad sample keeps
                    // the last good scale.
                    if (!double.IsNaN(v[1]) && v[1] > 0) wattsMax = v[1];
                    memUsed = v[2];
                    if (!double.IsNaN(v[3]) && v[3] > 0) memTotal = v[3];
                    temp = v[4];
                    Invalidate();
                }));
            } catch (InvalidOperationException) { }
        };
        smi.BeginOutputReadLine();
    }

    /// <summary>
    /// NaN until the first sample arrives.
    /// </summary>
    private double watts = double.NaN, memUsed = double.NaN, temp = double.NaN;

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(Back);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        CultureInfo inv = CultureInfo.InvariantCulture;
        int x = S(8);

        // Takes up the same 201 px as the meters, so the CPU group stays in place.
        if (gpuError != null) {
            using (var dim = new SolidBrush(Dim))
                g.DrawString(gpuError, captionFont, dim, x, S(12));
            x += S(201);
        } else {
            // For example, 150 W with a 300 W limit gives share 0.5, the number "150W" and the
            // caption "of 300W".
            x = DrawGpu(g, x, wattsMax > 0 ? watts / wattsMax : 0,
                double.IsNaN(watts) ? "…" : string.Format(inv, "{0:0}W", watts),
                wattsMax > 0 ? string.Format(inv, "of {0:0}W", wattsMax) : "power");

            // The values are MiB; 8192 used of 24576 gives "8.0", "of 24 GB" and share 0.33.
            x = DrawGpu(g, x, memTotal > 0 ? memUsed / memTotal : 0,
                double.IsNaN(memUsed) ? "…" : string.Format(inv, "{0:0.0}", memUsed / 1024),
                memTotal > 0 ? string.Format(inv, "of {0:0} GB", memTotal / 1024) : "memory");

            // 30C reads as an empty meter, 90C as a full one.
            x = DrawGpu(g, x, (temp - 30) / 60,
                double.IsNaN(temp) ? "…" : string.Format(inv, "{0:0}°C", temp),
                "GPU temp");

            // Removes the gap after the last GPU group, so Apart alone separates the two groups.
            x -= S(GpuGap);
        }

        x += S(Apart);
        if (cores.Length == 0) {
            using (var dim = new SolidBrush(Dim))
                g.DrawString("no CPU counters", captionFont, dim, x, S(12));
        } else {
            for (int i = 0; i < cores.Length; i++) {
                DrawMeter(g, x, S(CoreW), load[i]);
                x += S(CoreW + CoreGap);
            }
        }
    }

    // A column of blocks, each lit by its own band of the scale, so equal
    // values light equal segments.
    // draws a 10-segment meter: empty blocks stay, filled ones show the level
    private void DrawMeter(Graphics g, int x, int w, double share) {
        if (double.IsNaN(share)) share = 0; // not yet read / no counter: show an empty meter
        share = Math.Max(0, Math.Min(1, share));

        // A little air above and below the blocks.
        int top = S(Pad), bottom = S(H - Pad);
        // The blocks span S(3) to S(35), split into ten float-high cells.
        float cell = (bottom - top) / (float)Blocks;
        int gap = Math.Max(1, S(1));
        // Any positive share lights at least one block: 0.04 gives 1, 0.34 gives 3 and 0.96 gives
        // 10.
        int lit = share <= 0 ? 0 : Math.Max(1, (int)Math.Round(share * Blocks));

        for (int i = 0; i < Blocks; i++) {
            // i 0 is the bottom block; it fills first
            float y = bottom - (i + 1) * cell;
            RectangleF r = new RectangleF(x, y + gap, w, cell - gap);
            // Colour follows the block's place, not the level: five green blocks, then one yellow,
            // two orange and two red.
            Color c = i < lit ? ColorFor((i + 1) / (double)Blocks) : Off;
            using (var b = new SolidBrush(c)) g.FillRectangle(b, r);
        }
    }

    private int DrawGpu(Graphics g, int x, double share, string value, string caption) {
        DrawMeter(g, x, S(GpuMeterW), share);

        // Text begins 13 CSS px to the right of the meter's left edge; the return value is where
        // the next group starts.
        int gx = x + S(Pad + 10);
        using (var ink = new SolidBrush(Ink))
            g.DrawString(value, valueFont, ink, gx, S(1));
        using (var dim = new SolidBrush(Dim))
            g.DrawString(caption, captionFont, dim, gx + S(1), S(19));

        return gx + S(TextW) + S(GpuGap);
    }

    // green through orange to red as the level rises
    private static Color ColorFor(double share) {
        // Bands are checked from the top down, so each share gets the first colour whose threshold
        // it passes.
        if (share > 0.85) return Color.FromArgb(235, 64, 52);
        if (share > 0.67) return Color.FromArgb(245, 140, 30);
        if (share > 0.50) return Color.FromArgb(240, 210, 40);
        return Color.FromArgb(60, 200, 90);
    }

    private void Keep() {
        // Skipped while dragging, so the window is not pulled back to the old spot mid-drag.
        if (dragging || !IsHandleCreated) return;
        if (Location != wanted) Location = wanted;
        SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0,
            SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    private void OnDown(object sender, MouseEventArgs e) {
        if (e.Button != MouseButtons.Left) return;
        dragging = true;
        grab = e.Location;
    }

    private void OnDrag(object sender, MouseEventArgs e) {
        if (!dragging) return;
        Point c = Cursor.Position;
        // Subtracting the grab offset keeps the same point of the window under the cursor.
        Location = new Point(c.X - grab.X, c.Y - grab.Y);
    }

    private void OnUp(object sender, MouseEventArgs e) {
        if (!dragging) return;
        dragging = false;
        // wanted changes only on release, so Keep restores the dropped position.
        wanted = Location;
        SavePosition();
    }

    private Point LoadPosition() {
        try {
            // Any failure, such as a missing file or bad text, falls through to the default
            // corner.
            string[] parts = File.ReadAllText(PosFile).Split(',');
            Point at = new Point(int.Parse(parts[0].Trim()), int.Parse(parts[1].Trim()));
            var probe = new Rectangle(at, Size);
            foreach (Screen s in Screen.AllScreens) {
                Rectangle b = s.Bounds;
                if (!b.IntersectsWith(probe)) continue;
                // Clamp, so a changed resolution can't strand it off screen.
                int x = Math.Max(b.Left, Math.Min(at.X, b.Right - Width));
                int y = Math.Max(b.Top, Math.Min(at.Y, b.Bottom - Height));
                return new Point(x, y);
            }
        } catch (Exception) { }

        // Default: top-right of the primary working area, 20 px in from each edge.
        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        return new Point(wa.Right - Width - 20, wa.Top + 20);
    }

    private void SavePosition() {
        // A failed write is ignored; the position is simply not remembered.
        try { File.WriteAllText(PosFile, wanted.X + "," + wanted.Y); }
        catch (Exception) { }
    }

    protected override void OnFormClosed(FormClosedEventArgs e) {
        keeper.Stop();
        cpuTimer.Stop();
        // Timers stop before the save and the kill, so no tick runs on a closing form.
        SavePosition();
        StopSmi();
        base.OnFormClosed(e);
    }

    private void StopSmi() {
        // The process can exit between the check and Kill; the exception is swallowed.
        try { if (smi != null && !smi.HasExited) smi.Kill(); } catch (Exception) { }
    }

    [STAThread]
    private static void Main(string[] args) {
        // An optional first argument sets the sample interval in seconds, from 1 to 60; anything
        // else keeps 1.
        int seconds = 1;
        int requested;
        if (args.Length > 0 && int.TryParse(args[0], out requested) && requested >= 1 && requested <= 60)
            seconds = requested;

        // Must run before the form is built so the DPI reading in the constructor is the real one.
        try { SetProcessDPIAware(); } catch (Exception) { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var form = new PerfWidget(seconds);
        // Also kills nvidia-smi if the process ends without the form closing normally.
        AppDomain.CurrentDomain.ProcessExit += delegate { form.StopSmi(); };
        Application.Run(form);
    }
}
