/*
 * The Windows API calls ZSound makes: DPI awareness, the monotonic clock the engine stamps its
 * status with, and the winmm waveIn calls that read the default microphone.
 */
using System;
using System.Runtime.InteropServices;

namespace ZSound
{
    internal static class Native
    {
        [DllImport("user32.dll")]
        public static extern bool SetProcessDPIAware();

        // Milliseconds since boot, the same clock the engine writes into its status.
        [DllImport("kernel32.dll", EntryPoint = "GetTickCount64")]
        public static extern long TickCount64();

        public const int WaveMapper = -1;       // the default recording device
        public const int WhdrDone = 1;

        [StructLayout(LayoutKind.Sequential)]
        public struct WaveFormat
        {
            public short Tag, Channels;
            public int SamplesPerSec, AvgBytesPerSec;
            public short BlockAlign, BitsPerSample, Size;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WaveHdr
        {
            public IntPtr Data;
            public int BufferLength, BytesRecorded;
            public IntPtr User;
            public int Flags, Loops;
            public IntPtr Next, Reserved;
        }

        // No callback: the caller polls each header's WhdrDone flag.
        [DllImport("winmm.dll")]
        public static extern int waveInOpen(out IntPtr wave, int device, ref WaveFormat format,
            IntPtr callback, IntPtr instance, int flags);

        [DllImport("winmm.dll")]
        public static extern int waveInPrepareHeader(IntPtr wave, IntPtr header, int size);

        [DllImport("winmm.dll")]
        public static extern int waveInAddBuffer(IntPtr wave, IntPtr header, int size);

        [DllImport("winmm.dll")]
        public static extern int waveInStart(IntPtr wave);

        [DllImport("winmm.dll")]
        public static extern int waveInReset(IntPtr wave);

        [DllImport("winmm.dll")]
        public static extern int waveInUnprepareHeader(IntPtr wave, IntPtr header, int size);

        [DllImport("winmm.dll")]
        public static extern int waveInClose(IntPtr wave);
    }
}
