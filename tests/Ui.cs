using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the real form. PerfWidget is internal and its members private, so they are reached by
// reflection. The layout helpers assume one CSS px is one pixel, as under xvfb-run.
internal static class Ui {
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static
        | BindingFlags.Public | BindingFlags.NonPublic;
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "perfwidget-tests");
    public static readonly string Stubs = Path.GetFullPath(
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    private static readonly string UserPath = Environment.GetEnvironmentVariable("PATH");
    public static readonly Type Widget;

    static Ui() {
        // PerfWidget.pos lies in Mono's ApplicationData, which follows XDG_CONFIG_HOME; it must be
        // set before the type is first touched.
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
        Widget = Assembly.Load("PerfWidget").GetType("PerfWidget");
    }

    public static string PosFile { get { return Get<string>(null, "PosFile"); } }

    // Runs a test on a thread of its own, whose messages Pump handles, and closes its windows.
    public static void Run(Action body) {
        Exception error = null;
        var thread = new Thread(() => {
            try { body(); } catch (Exception e) { error = e; }
            finally { foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Close(); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    // readings: the stand-in's file, or null for no nvidia-smi on PATH.
    public static void Smi(string readings) {
        Environment.SetEnvironmentVariable("PATH", readings == null ? Dir : Stubs + ":" + UserPath);
        Environment.SetEnvironmentVariable("NVIDIA_SMI_READINGS", readings);
    }

    public static Form New(int seconds = 1) {
        return (Form)Activator.CreateInstance(Widget, Any, null, new object[] { seconds }, null);
    }

    public static Form Shown(string readings) {
        Smi(readings);
        Form form = New();
        form.Show();
        Pump(300);
        return form;
    }

    public static void Pump(int ms, Func<bool> until = null) {
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < end && (until == null || !until())) {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static T Get<T>(object form, string name) {
        return (T)Widget.GetField(name, Any).GetValue(form);
    }

    public static void Set(object form, string name, object value) {
        Widget.GetField(name, Any).SetValue(form, value);
    }

    public static object Call(object target, string name, params object[] args) {
        for (Type t = Widget; t != null; t = t.BaseType) {
            MethodInfo m = t.GetMethod(name, Any | BindingFlags.DeclaredOnly);
            if (m != null) return m.Invoke(target, args);
        }
        throw new MissingMethodException(name);
    }

    public static Bitmap Draw(Form form) {
        var shot = new Bitmap(form.ClientSize.Width, form.ClientSize.Height);
        form.DrawToBitmap(shot, new Rectangle(Point.Empty, shot.Size));
        return shot;
    }

    // Meter j of the GPU group, or the meter of core i.
    public static int GpuX(int j) { return 8 + 69 * j; }
    public static int CoreX(int i) { return 227 + 8 * i; }

    // Block i of the meter at x, 0 being the bottom one.
    public static Color Block(Bitmap shot, int x, int i) {
        return shot.GetPixel(x + 2, (int)(35 - (i + 0.5) * 3.2 + 0.5));
    }

    public static int Lit(Bitmap shot, int x) {
        int lit = 0;
        for (int i = 0; i < 10; i++) if (Block(shot, x, i) != Get<Color>(null, "Off")) lit++;
        return lit;
    }

    // Whether the region of the shot holds just what draw paints on the form's background.
    public static bool Shows(Bitmap shot, Rectangle region, Action<Graphics> draw) {
        using (var expected = new Bitmap(shot.Width, shot.Height))
        using (Graphics g = Graphics.FromImage(expected)) {
            g.Clear(Get<Color>(null, "Back"));
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            draw(g);
            for (int x = region.Left; x < region.Right; x++)
                for (int y = region.Top; y < region.Bottom; y++)
                    if (expected.GetPixel(x, y) != shot.GetPixel(x, y)) return false;
        }
        return true;
    }

    // The value and caption beside GPU meter j.
    public static bool Readout(Form form, Bitmap shot, int j, string value, string caption) {
        int x = GpuX(j) + 13;
        return Shows(shot, new Rectangle(x, 0, 56, 38), g => {
            g.DrawString(value, Get<Font>(form, "valueFont"), Brushes.White, x, 1);
            using (var dim = new SolidBrush(Get<Color>(null, "Dim")))
                g.DrawString(caption, Get<Font>(form, "captionFont"), dim, x + 1, 19);
        });
    }
}
