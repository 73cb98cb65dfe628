// Joins the tests to the stand-ins of stubs/run: a fresh settings folder per test, the UI pumped on
// the test's thread, message boxes answered, and the programs run as processes.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZSound.Tests;

public abstract class Harness : IDisposable
{
    protected readonly string Temp = Path.Combine(Path.GetTempPath(), "zsound-test-" + Guid.NewGuid().ToString("N"));
    protected static string ZSoundExe => typeof(ZSound.Program).Assembly.Location;
    protected static string SetupExe => typeof(ZSoundSetup.Program).Assembly.Location;
    protected string Ini => Path.Combine(AppSettings.Dir, "settings.ini");

    protected Harness()
    {
        Directory.CreateDirectory(Temp);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Temp);
        Environment.SetEnvironmentVariable("ZSOUND_MIC", null);
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    }

    public virtual void Dispose()
    {
        EngineLink.Close();
        Directory.Delete(Temp, true);
    }

    // A first run that has already asked about sign-in start, so no question blocks the test.
    internal TrayApp Start(bool hidden = false)
    {
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(AppSettings.Dir).FullName, "settings.ini"), "startup.asked=1\r\n");
        return new TrayApp(hidden);
    }

    protected static bool Until(Func<bool> done, int ms = 6000)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return done();
    }

    // Answers the next message box with the given button once it is up.
    protected static void Answer(DialogResult result)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += delegate
        {
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox"));
            if (box == null) return;
            timer.Dispose();
            box.DialogResult = result;
        };
        timer.Start();
    }

    // The config the engine reads, as float at the control block's offset.
    protected static float Control(int offset)
    {
        using var f = new FileStream(EngineLink.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var b = new byte[4];
        f.Position = 16 + offset;
        f.Read(b, 0, 4);
        return BitConverter.ToSingle(b, 0);
    }

    protected static int Run(string file, string args, string dir = null)
    {
        using Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = dir ?? "" });
        p.WaitForExit();
        return p.ExitCode;
    }

    // Raw 16-bit PCM: a sine at hz and white noise, both as fractions of full scale.
    protected string Pcm(string name, int channels, double hz, double sine, double noise)
    {
        var rnd = new Random(1);
        string path = Path.Combine(Temp, name);
        using var w = new BinaryWriter(File.Create(path));
        for (int i = 0; i < 48000; i++)
        {
            double x = sine * Math.Sin(2 * Math.PI * hz * i / 48000) + noise * (rnd.NextDouble() * 2 - 1);
            for (int c = 0; c < channels; c++) w.Write((short)(x * 32767));
        }
        return path;
    }
}
