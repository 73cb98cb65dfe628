// The tray and the window as Program.Main joins them, and the settings file.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ZSound.Tests;

/// <summary>
/// Each test gets a fresh settings folder from Harness. Most tests build the app through Start,
/// which writes only startup.asked=1 so no sign-in question blocks. Assertions read the engine's
/// control block through Control(offset).
/// </summary>
public class AppTests : Harness
{
    [Fact]
    public void SettingsKeepUserPresetsAndClampWhatIsOutOfRange()
    {
        AppSettings s = AppSettings.Load();
        s.UserPresets.Add(new Preset { Name = "Night", Boost = 5f });
        s.Save();
        // These lines come after the saved ones, so the test expects them to win. boost=15 is
        // clamped to 12. bass=abc is dropped, leaving the Balanced value. The short eq list fills
        // only the first three bands. The malformed user.bad line is skipped.
        File.AppendAllText(Ini, "boost=15\r\nbass=abc\r\neq=20,-30,1.5\r\nuser.bad=1;2\r\n");
        AppSettings t = AppSettings.Load();
        Assert.Equal(12f, t.Sound.Boost);
        Assert.Equal(Preset.BuiltIns[0].Bass, t.Sound.Bass);
        // 20 and -30 clamp to the ±12 dB edges, and the bands the line left out stay at 0.
        Assert.Equal(new[] { 12f, -12f, 1.5f, 0, 0, 0, 0, 0, 0, 0 }, t.Sound.Eq);
        Assert.Equal(5f, Assert.Single(t.UserPresets, p => p.Name == "Night").Boost);
        Assert.Single(t.UserPresets);
    }

    [Fact]
    public void StartsWithTheWindowOrHiddenInTheTray()
    {
        TrayApp app = Start();
        // Until pumps Windows messages while it waits, so the form can actually become visible.
        Assert.True(Until(() => app.form.Visible));
        Assert.Equal("Balanced", app.form.presets.SelectedItem);
        app.Exit();
        TrayApp hidden = Start(hidden: true);
        // The condition never holds, so this only pumps messages for 300 ms, giving a wrongly
        // queued Show time to happen before the check.
        Until(() => false, 300);
        Assert.False(hidden.form.Visible);
        hidden.Exit();
    }

    [Fact]
    public void SecondLaunchShowsTheWindow()
    {
        TrayApp app = Start(hidden: true);
        // The TrayApp made this named event. Setting it posts ShowWindow to the UI thread, and
        // that runs only once Until pumps messages.
        Assert.True(EventWaitHandle.TryOpenExisting("ZSound.Show", out EventWaitHandle show));
        show.Set();
        Assert.True(Until(() => app.form.Visible));
        app.Exit();
    }

    [Fact]
    public void RenderWritesTheWindowAsPng()
    {
        Assert.Equal(0, Run(ZSoundExe, "--render \"" + Temp + "\""));
        Assert.True(new FileInfo(Path.Combine(Temp, "zsound-window.png")).Length > 1000);
    }

    [Fact]
    public void PresetGoesToKnobsEngineAndSettingsAndSurvivesARestart()
    {
        TrayApp app = Start();
        app.form.presets.SelectedItem = "Movies";
        // Movies has Dialogue 0.7, and the knob shows it as 70.
        Assert.Equal(70, app.form.knobs[3].Value);
        // Offset 16 of the control block holds Boost, and Movies sets it to 4 dB.
        Assert.Equal(4f, Control(16));
        Assert.Contains("preset=Movies", File.ReadAllText(Ini));
        app.Exit();
        // This calls new TrayApp directly, not Start, because Start would overwrite the settings
        // file the first run just saved.
        app = new TrayApp(false);
        Assert.Equal("Movies", app.form.presets.SelectedItem);
        Assert.Equal(70, app.form.knobs[3].Value);
        app.Exit();
    }

    [Fact]
    public void TuningByHandReachesEngineAndSettings()
    {
        TrayApp app = Start();
        app.form.knobs[0].Value = 100;
        // Knob 6 counts tenths of a dB, so -60 is -6 dB on the first EQ band, which sits at offset
        // 44.
        app.form.knobs[6].Value = -60;
        app.form.Controls.OfType<CheckBox>().First(c => c.Text == "Sound on").Checked = false;
        Assert.Equal(12f, Control(16));
        Assert.Equal(-6f, Control(44));
        // Offset 0 carries Enabled, and it reads 0 once Sound on is cleared.
        Assert.Equal(0f, Control(0));
        string ini = File.ReadAllText(Ini);
        // Matching the line ending proves the value is exactly 12 and not, say, 12.5.
        Assert.Contains("boost=12\r\n", ini);
        Assert.Contains("eq=-6,", ini);
        Assert.Contains("enabled=0", ini);
        app.Exit();
    }

    [Fact]
    public void SavesANamedPresetAndRefusesAnEmptyName()
    {
        TrayApp app = Start();
        app.form.save.PerformClick();
        Assert.StartsWith("Type a name", app.form.note);
        Assert.DoesNotContain("user.", File.ReadAllText(Ini));
        app.form.presetName.Text = "Night";
        app.form.knobs[0].Value = 50;
        app.form.save.PerformClick();
        Assert.Contains("Night", app.form.presets.Items.Cast<string>());
        // Knob 0 at 50 must be saved as 6 dB, half of the 12 dB range.
        Assert.Contains("user.Night=1;6;", File.ReadAllText(Ini));
        app.Exit();
    }

    [Fact]
    public void MetersFollowTheEngineAndSayWhenItStops()
    {
        // The file is stereo, a 440 Hz sine at a tenth of full scale with no noise. ZSOUND_PLAY is
        // set before Audiosrv restarts, and the finally block clears it and starts the service
        // again even when an assertion fails.
        Environment.SetEnvironmentVariable("ZSOUND_PLAY", Pcm("play.raw", 2, 440, 0.1, 0));
        Run("net.exe", "stop Audiosrv");
        Run("net.exe", "start Audiosrv");
        try
        {
            TrayApp app = Start();
            // A sine at a tenth of full scale is -23 dBFS; Balanced boosts it by 3 dB.
            Assert.True(Until(() => app.form.meters.StartsWith("In -23.0 dB    Out -20.0 dB")), app.form.meters);
            app.form.Controls.OfType<CheckBox>().First(c => c.Text == "Sound on").Checked = false;
            // With sound off the output must equal the input.
            Assert.True(Until(() => app.form.meters.StartsWith("In -23.0 dB    Out -23.0 dB")), app.form.meters);
            Run("net.exe", "stop Audiosrv");
            Assert.True(Until(() => app.form.meters == "The engine is not running."));
            app.Exit();
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZSOUND_PLAY", null);
            Run("net.exe", "start Audiosrv");
        }
    }

    [Fact]
    public void AsksOnceAboutSignInAndTheBoxChangesIt()
    {
        // The timer has to be armed before the constructor, since its MessageBox.Show blocks. The
        // timer ticks inside the box's modal loop. With no settings file yet, the question is
        // asked.
        Answer(DialogResult.Yes);
        var app = new TrayApp(false);
        Assert.EndsWith("\" --tray", RunValue());
        Assert.True(app.form.startup.Checked);
        Assert.Contains("startup.asked=1", File.ReadAllText(Ini));
        app.form.startup.Checked = false;
        Assert.Null(RunValue());
        app.Exit();
    }

    /// <summary>
    /// This returns null when the Run key or the ZSound value is missing.
    /// </summary>
    private static string RunValue()
    {
        using RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        return k?.GetValue("ZSound") as string;
    }

    [Fact]
    public void ClosingHidesToTheTrayAndExitQuits()
    {
        TrayApp app = Start();
        Assert.True(Until(() => app.form.Visible));
        // Exiting is not set yet, so Close only hides the form. Exit sets the flag first, and then
        // the same Close disposes it.
        app.form.Close();
        Assert.False(app.form.Visible);
        Assert.False(app.form.IsDisposed);
        app.Exit();
        Assert.True(app.form.IsDisposed);
    }
}
