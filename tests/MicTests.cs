// The room tune and adapting to noise through the window, on the ZSOUND_MIC microphone stand-in.
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ZSound.Tests;

public class MicTests : Harness
{
    /// <summary>
    /// Offset 12 is Measuring. It must be nonzero while the test signal plays and zero once the
    /// button comes back, allowing up to 10 s. The ten room bands are then parsed from the saved
    /// room= line with invariant culture.
    /// </summary>
    internal float[] MeasureRoom(TrayApp app)
    {
        app.form.measure.PerformClick();
        Assert.NotEqual(0f, Control(12));
        Assert.True(Until(() => app.form.measure.Enabled, 10000));
        Assert.Equal(0f, Control(12));
        Assert.Contains("room.on=1", File.ReadAllText(Ini));
        string room = File.ReadAllLines(Ini).First(l => l.StartsWith("room="));
        return room.Substring(5).Split(',').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
    }

    [Fact]
    public void RoomTuneCutsWhatTheRoomBoostsAndLeavesAFlatRoomFlat()
    {
        TrayApp app = Start();
        // The signal is a 62.5 Hz sine at half scale over light noise. The tune must cut band 1 by
        // at least 6 dB and raise every band from 4 up.
        Environment.SetEnvironmentVariable("ZSOUND_MIC", Pcm("bass.raw", 1, 62.5, 0.5, 0.05));
        float[] bass = MeasureRoom(app);
        Assert.True(bass[1] <= -6f && bass.Skip(4).All(b => b > 0f), string.Join(",", bass));
        // With hz 0 the sine term vanishes, leaving noise only, so every band must stay within 1.5
        // dB.
        Environment.SetEnvironmentVariable("ZSOUND_MIC", Pcm("flat.raw", 1, 0, 0, 0.3));
        float[] flat = MeasureRoom(app);
        Assert.True(flat.All(b => Math.Abs(b) < 1.5f), string.Join(",", flat));
        app.Exit();
    }

    [Fact]
    public void AdaptSendsTheRoomNoiseToTheEngine()
    {
        // Uniform noise of ±0.2 has an RMS of 0.2/√3.
        Environment.SetEnvironmentVariable("ZSOUND_MIC", Pcm("noise.raw", 1, 0, 0, 0.2));
        TrayApp app = Start();
        app.form.adapt.Checked = true;
        // 0.2/√3 is about 0.115, and offset 40 holds Noise. The test waits until it comes within
        // 0.01.
        Assert.True(Until(() => Math.Abs(Control(40) - 0.2f / Math.Sqrt(3)) < 0.01), Control(40).ToString());
        app.form.adapt.Checked = false;
        // This needs no Until, so clearing the box must write 0 at once.
        Assert.Equal(0f, Control(40));
        app.Exit();
    }

    [Fact]
    public void WithoutAMicrophoneTheWindowSaysSoAndChangesNothing()
    {
        // The Harness constructor cleared ZSOUND_MIC, so there is no microphone.
        TrayApp app = Start();
        app.form.measure.PerformClick();
        app.form.adapt.Checked = true;
        Assert.StartsWith("No microphone", app.form.note);
        Assert.False(app.form.adapt.Checked);
        Assert.Equal(0f, Control(12));
        // The settings file must still hold exactly what Start wrote.
        Assert.Equal("startup.asked=1\r\n", File.ReadAllText(Ini));
        app.Exit();
    }
}
