/*
 * The window: on/off, smart, the six sliders, the ten EQ bands, the presets and saving one, the
 * room tune and adapt-to-noise, sign-in start and the engine's meters. Every change goes to the
 * engine through EngineLink.Write and to settings.ini through AppSettings.Save. Laid out in 96-DPI
 * pixels and scaled to the screen, in the same dark and red palette as Setup.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ZSound
{
    internal class MainForm : Form
    {
        private static readonly Color Bg = Color.FromArgb(0x14, 0x14, 0x14);
        private static readonly Color Panel2 = Color.FromArgb(0x1B, 0x1B, 0x1B);
        private static readonly Color Red = Color.FromArgb(0xDC, 0x1E, 0x3D);
        private static readonly Color RedLift = Color.FromArgb(0xFF, 0x4A, 0x63);
        private static readonly Color Ink = Color.FromArgb(0xF5, 0xF5, 0xF5);
        private static readonly Color Muted = Color.FromArgb(0xA0, 0xA0, 0xA0);
        private static readonly string[] BandNames = { "31", "62", "125", "250", "500", "1k", "2k", "4k", "8k", "16k" };

        // Set by the tray's Exit, so closing really closes instead of hiding.
        public bool Exiting;

        private readonly AppSettings settings;
        private readonly NoiseWatch watch;
        private readonly float scale;
        // Each puts one control back in step with the settings.
        private readonly List<Action> refresh = new List<Action>();
        // The window's text, painted in OnPaint: where (96-DPI pixels), what and in which colour.
        private readonly List<Tuple<Point, Func<string>, Color>> texts = new List<Tuple<Point, Func<string>, Color>>();
        /// <summary>
        /// This is true while Reload or FillPresets push settings into controls, so their change
        /// handlers do not write those values back.
        /// </summary>
        private bool loading;

        internal readonly ComboBox presets;
        internal readonly TextBox presetName;
        internal readonly Button save, measure;
        internal readonly CheckBox startup, adapt;
        /// <summary>
        /// Captions read these two strings when OnPaint runs, so setting one and invalidating
        /// updates the window.
        /// </summary>
        internal string meters = "", note = "";
        internal readonly List<TrackBar> knobs = new List<TrackBar>();

        public MainForm(AppSettings settings, NoiseWatch watch)
        {
            this.settings = settings;
            this.watch = watch;
            // This is the screen's DPI relative to 96; at 144 DPI the scale is 1.5, so S(600) is
            // 900.
            using (Graphics probe = Graphics.FromHwnd(IntPtr.Zero)) scale = probe.DpiX / 96f;

            Text = "ZSound";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Automatic scaling is off because every size already passes through S.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(S(600), S(470));
            BackColor = Bg;
            ForeColor = Ink;
            Font = new Font("Segoe UI", 9.5f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (ArgumentException) { }

            // The lambdas below hold this Sound instance and change it in place.
            Sound s = settings.Sound;
            Check("Sound on", 20, 60, 100, () => s.Enabled, v => s.Enabled = v);
            Check("Smart", 130, 60, 100, () => s.Smart, v => s.Smart = v);

            presets = Add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Panel2, ForeColor = Ink },
                260, 60, 160, 26);
            presets.SelectedIndexChanged += delegate { PickPreset(); };
            presetName = Add(new TextBox { BackColor = Panel2, ForeColor = Ink }, 430, 60, 95, 26);
            save = Add(Button("Save", true), 530, 58, 55, 28);
            save.Click += delegate { SavePreset(); };

            // Boost runs from 0 to 12 dB; the other five are fractions from 0 to 1.
            Knob("Boost", 0, 12f, () => s.Boost, v => s.Boost = v);
            Knob("Bass", 1, 1f, () => s.Bass, v => s.Bass = v);
            Knob("Clarity", 2, 1f, () => s.Clarity, v => s.Clarity = v);
            Knob("Dialogue", 3, 1f, () => s.Dialogue, v => s.Dialogue = v);
            Knob("Ambience", 4, 1f, () => s.Ambience, v => s.Ambience = v);
            Knob("Dynamics", 5, 1f, () => s.Dynamics, v => s.Dynamics = v);
            for (int i = 0; i < 10; i++) Band(i);
            Caption(268, 292, Muted, () => "Room");

            Check("Room correction", 20, 320, 140, () => s.RoomOn, v => s.RoomOn = v);
            measure = Add(Button("Measure room", false), 170, 318, 110, 28);
            measure.Click += delegate { MeasureRoom(); };
            // No setter is passed, so Check attaches no generic handler; the handler below goes
            // through Adapt, which can refuse.
            adapt = Check("Adapt to room noise", 20, 356, 200, () => settings.AdaptToNoise, null);
            adapt.CheckedChanged += delegate { if (!loading) Adapt(adapt.Checked); };
            startup = Check("Start when I sign in", 290, 356, 200, () => StartWithWindows.Enabled, StartWithWindows.Set);

            Caption(20, 396, Muted, () => meters);
            Caption(20, 426, Ink, () => note);

            // FillPresets runs before Reload, and both run under the loading guard. The status
            // handler is attached last, and the latest status is shown at once rather than after
            // the first poll.
            FillPresets();
            Reload();
            // When the microphone cannot open, only the note is shown; AdaptToNoise stays set in
            // the settings.
            if (settings.AdaptToNoise && !watch.Listen(true)) NoMicrophone();
            watch.Polled += OnStatus;
            OnStatus(watch.Latest);
        }

        private int S(int px) { return (int)Math.Round(px * scale); }

        private T Add<T>(T c, int x, int y, int w, int h) where T : Control
        {
            c.Location = new Point(S(x), S(y));
            c.Size = new Size(S(w), S(h));
            Controls.Add(c);
            return c;
        }

        /// <summary>
        /// The point is kept in 96-DPI units and left unscaled, because OnPaint scales the Graphics
        /// instead.
        /// </summary>
        private void Caption(int x, int y, Color color, Func<string> get)
        {
            texts.Add(Tuple.Create(new Point(x, y), get, color));
        }

        /// <summary>
        /// Whole decibels in invariant culture: -3.4 shows as "-3".
        /// </summary>
        private static string Db(float v) { return v.ToString("0", CultureInfo.InvariantCulture); }

        private void Say(string text)
        {
            note = text;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            float dev = g.DpiX / 96f;
            // The transform lets text be placed in 96-DPI units while lining up with controls
            // sized by S.
            g.ScaleTransform(dev, dev);
            using (var title = new Font("Segoe UI", 21f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var red = new SolidBrush(Red))
                g.DrawString("ZSOUND", title, red, 18, 12);
            // 9.5 points is about 12.67 pixels at 96 DPI; the transform then scales that with the
            // screen.
            using (var small = new Font("Segoe UI", 9.5f * 96f / 72f, GraphicsUnit.Pixel))
                foreach (var t in texts)
                    using (var brush = new SolidBrush(t.Item3))
                        g.DrawString(t.Item2(), small, brush, t.Item1);
        }

        private static Button Button(string text, bool accent)
        {
            var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = accent ? Red : Color.FromArgb(0x46, 0x46, 0x46);
            b.FlatAppearance.MouseOverBackColor = accent ? RedLift : Color.FromArgb(0x28, 0x28, 0x28);
            b.BackColor = accent ? Red : Panel2;
            return b;
        }

        // A check box kept in step with get; a user's change goes through set, then out.
        private CheckBox Check(string text, int x, int y, int w, Func<bool> get, Action<bool> set)
        {
            var c = Add(new CheckBox { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Bg, ForeColor = Ink }, x, y, w, 26);
            c.FlatAppearance.CheckedBackColor = Red;
            refresh.Add(delegate { c.Checked = get(); });
            // The user's change is applied through set and then passed on by Changed to the engine
            // and to settings.ini.
            if (set != null) c.CheckedChanged += delegate { if (!loading) { set(c.Checked); Changed(); } };
            return c;
        }

        // One of the six sliders, in steps of a hundredth of its range.
        private void Knob(string name, int row, float max, Func<float> get, Action<float> set)
        {
            // Rows start at 100 and are 36 px apart, so row 5 sits at y 280.
            int y = 100 + row * 36;
            // Only Boost has a maximum above 1, so it shows as "6.0 dB"; the rest show as
            // percentages, so 0.35 shows as "35%".
            Caption(20, y + 4, Muted, () => name + "  " + get().ToString(max > 1 ? "0.0' dB'" : "0%", CultureInfo.InvariantCulture));
            var t = Add(new TrackBar { Maximum = 100, TickStyle = TickStyle.None, AutoSize = false, BackColor = Bg }, 122, y, 140, 30);
            knobs.Add(t);
            // A value maps to the 0 to 100 range by value / max × 100, so a Boost of 6 dB sits at
            // 50. Stored values must stay within 0 to max, the track bar's range.
            refresh.Add(delegate { t.Value = (int)Math.Round(get() / max * 100); });
            // The reverse mapping: position 50 gives 50 × 12 / 100 = 6 dB.
            t.ValueChanged += delegate { if (!loading) { set(t.Value * max / 100); Changed(); } };
        }

        // One EQ band, -12..12 dB in tenths.
        private void Band(int i)
        {
            Sound s = settings.Sound;
            // The ten vertical bars are 28 px apart from x 310, with a range of -120 to 120 in
            // tenths of a decibel.
            var t = Add(new TrackBar { Minimum = -120, Maximum = 120, Orientation = Orientation.Vertical,
                TickStyle = TickStyle.None, AutoSize = false, BackColor = Bg }, 310 + i * 28, 100, 26, 170);
            Caption(308 + i * 28, 272, Muted, () => BandNames[i]);
            // The band's own gain is shown above the bar, and its room correction below it.
            Caption(306 + i * 28, 84, Muted, () => Db(s.Eq[i]));
            Caption(306 + i * 28, 292, Muted, () => Db(s.Room[i]));
            knobs.Add(t);
            // A gain of -1.2 dB becomes position -12.
            refresh.Add(delegate { t.Value = (int)Math.Round(s.Eq[i] * 10); });
            t.ValueChanged += delegate { if (!loading) { s.Eq[i] = t.Value / 10f; Changed(); } };
        }

        private void Reload()
        {
            // Every refresh action runs under the guard, so no control writes back while it is
            // being set.
            loading = true;
            foreach (Action a in refresh) a();
            loading = false;
            Invalidate();
        }

        private void Changed()
        {
            // Each user change repaints, publishes to the engine and saves settings.ini, in that
            // order.
            Invalidate();
            EngineLink.Write(settings.Sound);
            settings.Save();
        }

        private void FillPresets()
        {
            loading = true;
            presets.Items.Clear();
            foreach (Preset p in settings.AllPresets) presets.Items.Add(p.Name);
            // When PresetName is not in the list, IndexOf gives -1 and nothing is selected.
            presets.SelectedIndex = presets.Items.IndexOf(settings.PresetName);
            loading = false;
        }

        private void PickPreset()
        {
            if (loading || presets.SelectedIndex < 0) return;
            // This relies on the combo box holding AllPresets in the same order FillPresets added
            // them.
            Preset p = settings.AllPresets.ElementAt(presets.SelectedIndex);
            settings.PresetName = p.Name;
            p.ApplyTo(settings.Sound);
            // Reload runs under the guard, so the one Changed call that follows publishes the
            // whole preset at once.
            Reload();
            Changed();
        }

        // Adds the current sound as a user preset, or replaces the one of that name.
        private void SavePreset()
        {
            string name = presetName.Text.Trim();
            if (name.Length == 0)
            {
                Say("Type a name for the preset first.");
                return;
            }
            Sound s = settings.Sound;
            // The preset copies Smart, the six sliders and the EQ, but not Enabled, the room
            // correction or the noise. The Eq array is cloned, so later band edits leave the saved
            // preset unchanged.
            var p = new Preset
            {
                Name = name, Smart = s.Smart, Boost = s.Boost, Bass = s.Bass, Clarity = s.Clarity,
                Dialogue = s.Dialogue, Ambience = s.Ambience, Dynamics = s.Dynamics, Eq = (float[])s.Eq.Clone()
            };
            // Names match exactly, so a name differing only in case is added as a new preset.
            int at = settings.UserPresets.FindIndex(u => u.Name == name);
            if (at >= 0) settings.UserPresets[at] = p;
            else settings.UserPresets.Add(p);
            settings.PresetName = name;
            // Changed saves the new preset list before FillPresets shows it selected.
            Changed();
            FillPresets();
            Say("Saved \"" + name + "\".");
        }

        private void NoMicrophone()
        {
            Say("No microphone was found. Plug one in to tune the room or adapt to its noise.");
        }

        private void Adapt(bool on)
        {
            if (on && !watch.Listen(true))
            {
                NoMicrophone();
                // AdaptToNoise is still unchanged at this point, so Reload puts the box back to
                // unchecked.
                Reload();
                return;
            }
            settings.AdaptToNoise = on;
            if (!on)
            {
                // Noise is cleared so the engine stops adapting. The microphone stays open while a
                // room measurement is still using it.
                settings.Sound.Noise = 0;
                if (!settings.Sound.Measuring) watch.Listen(false);
            }
            Changed();
        }

        // The engine plays its test signal while the microphone listens; the correction evens out
        // the bands it heard.
        private void MeasureRoom()
        {
            Sound s = settings.Sound;
            if (!watch.Listen(true))
            {
                NoMicrophone();
                return;
            }
            s.Measuring = true;
            // The measuring flag goes straight to the engine; settings are saved only when Changed
            // runs after the measurement.
            EngineLink.Write(s);
            measure.Enabled = false;
            Say("Measuring the room, keep quiet for a few seconds…");
            // 3000 ms at 48 kHz in blocks of 4096 samples gives 144000 / 4096, about 35 blocks,
            // before the callback runs.
            watch.Measure(3000, levels =>
            {
                float mean = levels.Average();
                for (int i = 0; i < 10; i++)
                    s.Room[i] = Math.Max(-12f, Math.Min(12f, (float)Math.Round(mean - levels[i], 1)));
                s.Measuring = false;
                s.RoomOn = true;
                // The microphone stays open only if adapting to noise is on; otherwise it is
                // closed.
                watch.Listen(settings.AdaptToNoise);
                measure.Enabled = true;
                Say("The room is tuned.");
                Reload();
                Changed();
            });
        }

        private void OnStatus(EngineStatus st)
        {
            meters = st.Fresh
                ? string.Format(CultureInfo.InvariantCulture,
                    "In {0:0.0} dB    Out {1:0.0} dB    Limiter {2:0.0} dB    {3} Hz, {4} ch",
                    st.InDb, st.OutDb, st.LimitDb, st.Rate, st.Channels)
                : "The engine is not running.";
            Invalidate();
            Sound s = settings.Sound;
            // The noise level is sent to the engine only when adapting and changed, and it is not
            // saved to settings.ini.
            if (settings.AdaptToNoise && watch.Listening && s.Noise != watch.Noise)
            {
                s.Noise = watch.Noise;
                EngineLink.Write(s);
            }
        }

        // For --render: the given settings and an empty status, with no live polling.
        public void ShowSample()
        {
            // Detaching first stops live polls from overwriting the sample. The empty status has
            // Fresh false, so the meters read "not running".
            watch.Polled -= OnStatus;
            OnStatus(new EngineStatus());
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing hides to the tray; only Exit really closes.
            if (!Exiting)
            {
                // Cancelling keeps the form and its state alive; Hide only takes it off the
                // screen.
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
