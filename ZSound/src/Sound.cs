/*
 * The live sound: every knob the engine reads from the control block. AppSettings loads and saves
 * it, and EngineLink.Write sends it down.
 */
namespace ZSound
{
    internal class Sound
    {
        public bool Enabled = true;
        public bool Smart;
        public bool RoomOn;

        // While set, the engine plays its test signal for the room tune.
        public bool Measuring;

        // Boost is in dB (0..12); the others run 0..1.
        public float Boost, Bass, Clarity, Dialogue, Ambience, Dynamics;

        // The room's noise level from the microphone (RMS, 0..1 of full scale); 0 when not adapting.
        public float Noise;

        // Ten bands each, in dB (-12..12).
        public float[] Eq = new float[10];
        public float[] Room = new float[10];
    }
}
