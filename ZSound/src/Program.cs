/*
 * Chooses a launch mode from the command line: --admin hands the remaining arguments to Admin.Run
 * and returns its exit code, and --render <dir> draws the main window to a PNG and exits. Any
 * other start runs the tray. A named mutex lets only the first normal instance run TrayApp; later
 * launches signal a named event and exit.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ZSound
{
    // ZSound — audio cleanup for speech, run from the tray. A single instance
    // owns the tray; a second launch asks it to show its window.
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // This runs before the DPI and visual-style setup, so the --admin path skips that
            // setup.
            if (args.Length > 0 && args[0] == "--admin")
                return Admin.Run(args.Skip(1).ToArray());
            Native.SetProcessDPIAware();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // --render needs a directory after it; without one, the launch falls through to a
            // normal start.
            if (args.Length > 1 && args[0] == "--render")
            {
                Render(args[1]);
                return 0;
            }

            bool firstInstance;
            // The instance that creates the mutex owns it, and firstInstance comes back false for
            // any later launch while it is held.
            using (var mutex = new Mutex(true, "ZSound.SingleInstance", out firstInstance))
            {
                if (!firstInstance)
                {
                    // Second launch → ask the running one to show its window (tray).
                    EventWaitHandle evt;
                    // If the event does not exist yet, the second launch exits without showing
                    // anything.
                    if (EventWaitHandle.TryOpenExisting("ZSound.Show", out evt))
                        using (evt) evt.Set();
                    return 0;
                }
                // with --tray, open in the tray with the window hidden
                Application.Run(new TrayApp(args.Contains("--tray")));
                // Keeps the mutex referenced until Application.Run returns, so it stays held for
                // the whole session.
                GC.KeepAlive(mutex);
            }
            return 0;
        }

        private static void Render(string dir)
        {
            // testing hook: the whole window with sample settings and an empty
            // engine status, saved as a PNG for review renders
            var s = new AppSettings();
            // The second built-in preset and its name serve as the sample.
            Preset.BuiltIns[1].ApplyTo(s.Sound);
            s.PresetName = Preset.BuiltIns[1].Name;
            s.Sound.Room = new[]                             // sample room correction
                { 0f, 1.5f, 0.5f, -2f, -1f, 0f, 0.5f, 1f, 0.5f, 0f };
            using (var watch = new NoiseWatch(() => new EngineStatus()))
            using (var f = new MainForm(s, watch))
            {
                f.ShowSample();
                f.StartPosition = FormStartPosition.Manual;
                f.Location = new Point(-4000, -4000);        // off-screen; rendered, not shown
                f.ShowInTaskbar = false;
                f.Show();
                Application.DoEvents();                      // let pending messages run
                // DrawToBitmap before Close.
                using (var bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
                {
                    f.DrawToBitmap(bmp, new Rectangle(Point.Empty, f.ClientSize));
                    using (Graphics g = Graphics.FromImage(bmp))
                    using (var whole = new Bitmap(f.Width, f.Height))
                    {
                        f.DrawToBitmap(whole, new Rectangle(Point.Empty, f.Size));
                        // Crops the client area out of the whole-window image by subtracting the
                        // window's position from the client origin's screen position; for example,
                        // a client at (-3992,-3969) in a window at (-4000,-4000) starts the crop
                        // at (8,31).
                        Point where = f.PointToScreen(Point.Empty);
                        g.DrawImage(whole, new Rectangle(0, 0, bmp.Width, bmp.Height),
                            new Rectangle(where.X - f.Left, where.Y - f.Top,
                                bmp.Width, bmp.Height), GraphicsUnit.Pixel);
                    }
                    Directory.CreateDirectory(dir);
                    // Saving again overwrites any earlier render in the same directory.
                    bmp.Save(Path.Combine(dir, "zsound-window.png"), ImageFormat.Png);
                }
                f.Exiting = true;
                f.Close();
            }
        }

    }
}
