/*
 * Loads and saves the sound settings, the active preset name, the adapt and startup flags and the
 * user's presets as key=value lines in settings.ini under the per-user roaming application-data
 * folder. Load starts from the first built-in preset and overlays every valid key the file holds.
 * Save writes every key back. F, Bands and Join share the number parsing, clamping and formatting,
 * so values written by Save read back in the same ranges Load enforces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ZSound
{
    // The app's knobs: which preset is active, whether the tone adapts to the room,
    // the sliders, and the user's own named presets. Stored flat, one `key=value`
    // per line. The built-in presets are not stored — they're data in code.
    internal class AppSettings
    {
        public bool AdaptToNoise;

        // Has the "start with Windows?" question been asked yet.
        public bool StartupAsked;

        public Sound Sound = new Sound();
        public string PresetName = "Balanced";
        public List<Preset> UserPresets = new List<Preset>();

        /// <summary>
        /// Built-ins come first, so a user preset with a built-in's name follows that built-in in
        /// the sequence.
        /// </summary>
        public IEnumerable<Preset> AllPresets { get { return Preset.BuiltIns.Concat(UserPresets); } }

        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>
        /// Save creates this folder if it is missing; Load only reads from it.
        /// </summary>
        public static string Dir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZSound");
            }
        }

        private static string FilePath { get { return Path.Combine(Dir, "settings.ini"); } }

        public static AppSettings Load()
        {
            var st = new AppSettings();
            Preset.BuiltIns[0].ApplyTo(st.Sound);            // first run: Balanced

            try
            {
                // With no file yet, the caller gets the defaults seeded above.
                if (!File.Exists(FilePath)) return st;
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    int eq = line.IndexOf('=');
                    // Lines with no '=' or starting with '=' have no key and are skipped; only the
                    // first '=' splits, so a value may itself contain '='.
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string val = line.Substring(eq + 1).Trim();
                    Sound S = st.Sound;
                    // A later line overwrites an earlier one with the same key, except user.*
                    // lines, which each add a preset, so duplicate presets are kept.
                    switch (key)
                    {
                        case "enabled": S.Enabled = val == "1"; break;
                        case "smart": S.Smart = val == "1"; break;
                        case "room.on": S.RoomOn = val == "1"; break;
                        // Out-of-range numbers are clamped and unparsable ones keep the current
                        // value: boost=15 loads as 12, and bass=abc leaves Bass unchanged.
                        case "boost": S.Boost = F(val, S.Boost, 0f, 12f); break;
                        case "bass": S.Bass = F(val, S.Bass, 0f, 1f); break;
                        case "clarity": S.Clarity = F(val, S.Clarity, 0f, 1f); break;
                        case "dialogue": S.Dialogue = F(val, S.Dialogue, 0f, 1f); break;
                        case "ambience": S.Ambience = F(val, S.Ambience, 0f, 1f); break;
                        case "dynamics": S.Dynamics = F(val, S.Dynamics, 0f, 1f); break;
                        case "eq": S.Eq = Bands(val); break;
                        case "room": S.Room = Bands(val); break;
                        case "preset": st.PresetName = val; break;
                        case "adapt": st.AdaptToNoise = val == "1"; break;
                        case "startup.asked": st.StartupAsked = val == "1"; break;
                        default:
                            if (key.StartsWith("user.", StringComparison.Ordinal))
                            {
                                // Whatever follows 'user.' in the key becomes the preset name.
                                Preset up = ParsePreset(key.Substring(5), val);
                                if (up != null) st.UserPresets.Add(up);
                            }
                            break;
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // After a read error this still returns the defaults plus any lines parsed before the
            // error.
            return st;
        }

        public void Save()
        {
            Sound S = Sound;
            var sb = new StringBuilder();
            Action<string, string> kv = (k, v) => sb.Append(k).Append('=').Append(v).Append("\r\n");
            kv("enabled", S.Enabled ? "1" : "0");
            kv("smart", S.Smart ? "1" : "0");
            kv("room.on", S.RoomOn ? "1" : "0");
            // Sliders keep up to three decimals, while band arrays go through Join at one decimal.
            kv("boost", S.Boost.ToString("0.###", C));
            kv("bass", S.Bass.ToString("0.###", C));
            kv("clarity", S.Clarity.ToString("0.###", C));
            kv("dialogue", S.Dialogue.ToString("0.###", C));
            kv("ambience", S.Ambience.ToString("0.###", C));
            kv("dynamics", S.Dynamics.ToString("0.###", C));
            kv("eq", Join(S.Eq));
            kv("room", Join(S.Room));
            kv("preset", PresetName ?? "");
            kv("adapt", AdaptToNoise ? "1" : "0");
            kv("startup.asked", StartupAsked ? "1" : "0");
            // Each user preset becomes one line,
            // user.<name>=smart;boost;bass;clarity;dialogue;ambience;dynamics;eq, which are the
            // eight fields ParsePreset expects; '=' in a name becomes '-' so Load's split at the
            // first '=' keeps the name whole.
            foreach (Preset p in UserPresets)
                kv("user." + p.Name.Replace("=", "-"),
                    string.Join(";", new[]
                    {
                        p.Smart ? "1" : "0",
                        p.Boost.ToString(C), p.Bass.ToString(C), p.Clarity.ToString(C),
                        p.Dialogue.ToString(C), p.Ambience.ToString(C), p.Dynamics.ToString(C),
                        Join(p.Eq)
                    }));
            // Failures are swallowed, and the settings simply stay unsaved.
            try
            {
                Directory.CreateDirectory(Dir);
                // Writing a temporary file first and then swapping it in leaves the old settings
                // file whole if the write fails partway.
                string tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
                // File.Replace needs an existing destination, so the first save moves the
                // temporary file into place instead.
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                else File.Move(tmp, FilePath);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Lines without exactly eight fields or with an empty name are rejected; a single field
        /// that fails to parse becomes 0 instead of dropping the preset.
        /// </summary>
        private static Preset ParsePreset(string name, string v)
        {
            string[] f = v.Split(';');
            if (f.Length != 8 || name.Length == 0) return null;
            return new Preset
            {
                Name = name,
                Smart = f[0] == "1",
                Boost = F(f[1], 0f, 0f, 12f),
                Bass = F(f[2], 0f, 0f, 1f),
                Clarity = F(f[3], 0f, 0f, 1f),
                Dialogue = F(f[4], 0f, 0f, 1f),
                Ambience = F(f[5], 0f, 0f, 1f),
                Dynamics = F(f[6], 0f, 0f, 1f),
                Eq = Bands(f[7])
            };
        }

        /// <summary>
        /// Parsing uses the invariant culture, so a '.' decimal works under any locale; NaN returns
        /// the fallback, while infinities clamp to lo or hi.
        /// </summary>
        private static float F(string v, float fallback, float lo, float hi)
        {
            float x;
            if (!float.TryParse(v, NumberStyles.Float, C, out x)
                || float.IsNaN(x)) return fallback;
            return Math.Max(lo, Math.Min(hi, x));
        }

        /// <summary>
        /// The result always has ten bands: '1,2' gives [1,2,0,0,0,0,0,0,0,0], entries past the
        /// tenth are ignored, and each is clamped to -12..12.
        /// </summary>
        private static float[] Bands(string v)
        {
            var b = new float[10];
            string[] p = v.Split(',');
            for (int i = 0; i < 10 && i < p.Length; i++) b[i] = F(p[i], 0f, -12f, 12f);
            return b;
        }

        private static string Join(float[] b)
        {
            // Each band is written with one decimal place, so -2 writes as '-2' and 1.5 as '1.5'.
            return string.Join(",", b.Select(x => x.ToString("0.#", C)));
        }
    }
}
