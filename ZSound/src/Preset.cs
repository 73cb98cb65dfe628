/*
 * A named set of knobs. The built-ins live here as data; the user's own presets are kept by
 * AppSettings as user.<name> lines. Applying a preset leaves on/off and the room tune alone.
 */
namespace ZSound
{
    internal class Preset
    {
        public string Name;
        public bool Smart;
        public float Boost, Bass, Clarity, Dialogue, Ambience, Dynamics;
        public float[] Eq = new float[10];

        public static readonly Preset[] BuiltIns =
        {
            new Preset { Name = "Balanced", Smart = true, Boost = 3f, Bass = 0.3f, Clarity = 0.3f,
                Dialogue = 0.3f, Ambience = 0.2f, Dynamics = 0.3f },
            new Preset { Name = "Music", Boost = 2f, Bass = 0.5f, Clarity = 0.4f, Dialogue = 0.1f,
                Ambience = 0.4f, Dynamics = 0.2f,
                Eq = new[] { 3f, 2.5f, 1.5f, 0f, -1f, -0.5f, 0.5f, 1.5f, 2.5f, 3f } },
            new Preset { Name = "Movies", Smart = true, Boost = 4f, Bass = 0.6f, Clarity = 0.5f,
                Dialogue = 0.7f, Ambience = 0.5f, Dynamics = 0.6f,
                Eq = new[] { 2f, 2f, 1f, 0f, 0f, 1f, 2f, 1.5f, 1f, 0.5f } },
            new Preset { Name = "Games", Smart = true, Boost = 3f, Bass = 0.4f, Clarity = 0.7f,
                Dialogue = 0.4f, Ambience = 0.7f, Dynamics = 0.5f,
                Eq = new[] { 1f, 1f, 0f, -1f, 0f, 1f, 2.5f, 3f, 2f, 1f } }
        };

        public void ApplyTo(Sound s)
        {
            s.Smart = Smart;
            s.Boost = Boost;
            s.Bass = Bass;
            s.Clarity = Clarity;
            s.Dialogue = Dialogue;
            s.Ambience = Ambience;
            s.Dynamics = Dynamics;
            s.Eq = (float[])Eq.Clone();
        }
    }
}
