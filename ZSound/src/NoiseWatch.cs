/*
 * Polls the engine's status a few times a second for the window's meters, and listens to the
 * default microphone while the window needs it: the room's noise level (taken only while the
 * engine's output is quiet) and, over a room measurement, the level of each of the ten EQ bands.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZSound
{
    internal class NoiseWatch : IDisposable
    {
        private const int Rate = 48000, Block = 4096, Buffers = 8;
        // Output below this counts as quiet, so the microphone hears the room and not the speakers.
        private const float QuietDb = -50f;
        // The centres of the ten EQ bands, an octave apart.
        private static readonly float[] Centres = { 31.25f, 62.5f, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };
        private static readonly int HdrSize = Marshal.SizeOf(typeof(Native.WaveHdr));

        private readonly Func<EngineStatus> status;
        private readonly Timer timer = new Timer { Interval = 250 };
        private readonly IntPtr[] headers = new IntPtr[Buffers];
        private IntPtr wave;
        private double[] bandSum;
        private int blocks, measureLeft;
        private Action<float[]> measured;

        public EngineStatus Latest = new EngineStatus();

        // The room's noise as RMS of full scale.
        public float Noise;

        public event Action<EngineStatus> Polled;

        public NoiseWatch(Func<EngineStatus> status)
        {
            this.status = status;
            timer.Tick += delegate { Poll(); };
            timer.Start();
        }

        public bool Listening { get { return wave != IntPtr.Zero; } }

        /// <summary>
        /// Opens the default microphone (16-bit mono) or closes it; false when there is none.
        /// </summary>
        public bool Listen(bool on)
        {
            if (on == Listening) return true;
            if (!on)
            {
                Native.waveInReset(wave);
                foreach (IntPtr h in headers)
                {
                    var hdr = (Native.WaveHdr)Marshal.PtrToStructure(h, typeof(Native.WaveHdr));
                    Native.waveInUnprepareHeader(wave, h, HdrSize);
                    Marshal.FreeHGlobal(hdr.Data);
                    Marshal.FreeHGlobal(h);
                }
                Native.waveInClose(wave);
                wave = IntPtr.Zero;
                measured = null;
                return true;
            }
            var f = new Native.WaveFormat
            {
                Tag = 1, Channels = 1, SamplesPerSec = Rate, AvgBytesPerSec = Rate * 2,
                BlockAlign = 2, BitsPerSample = 16
            };
            if (Native.waveInOpen(out wave, Native.WaveMapper, ref f, IntPtr.Zero, IntPtr.Zero, 0) != 0)
            {
                wave = IntPtr.Zero;
                return false;
            }
            for (int i = 0; i < Buffers; i++)
            {
                headers[i] = Marshal.AllocHGlobal(HdrSize);
                Marshal.StructureToPtr(new Native.WaveHdr
                    { Data = Marshal.AllocHGlobal(Block * 2), BufferLength = Block * 2 }, headers[i], false);
                Native.waveInPrepareHeader(wave, headers[i], HdrSize);
                Native.waveInAddBuffer(wave, headers[i], HdrSize);
            }
            Native.waveInStart(wave);
            return true;
        }

        /// <summary>
        /// Collects the band levels for about ms milliseconds of microphone input, then calls done
        /// with the ten levels in dB.
        /// </summary>
        public void Measure(int ms, Action<float[]> done)
        {
            bandSum = new double[10];
            blocks = 0;
            measureLeft = ms * Rate / 1000 / Block;
            measured = done;
        }

        private void Poll()
        {
            Latest = status();
            for (int i = 0; Listening && i < Buffers; i++)
            {
                var h = (Native.WaveHdr)Marshal.PtrToStructure(headers[i], typeof(Native.WaveHdr));
                if ((h.Flags & Native.WhdrDone) == 0) continue;
                var x = new short[h.BytesRecorded / 2];
                Marshal.Copy(h.Data, x, 0, x.Length);
                Hear(x);
                Native.waveInAddBuffer(wave, headers[i], HdrSize);
            }
            if (measured != null && measureLeft <= 0)
            {
                var levels = new float[10];
                for (int b = 0; b < 10; b++)
                    levels[b] = (float)(10 * Math.Log10(bandSum[b] / Math.Max(1, blocks) + 1e-20));
                Action<float[]> done = measured;
                measured = null;
                done(levels);
            }
            if (Polled != null) Polled(Latest);
        }

        private void Hear(short[] x)
        {
            if (measured == null)
            {
                double sum = 0;
                foreach (short v in x) sum += (double)v * v;
                if (x.Length > 0 && (!Latest.Fresh || Latest.OutDb < QuietDb))
                    Noise = (float)Math.Sqrt(sum / x.Length) / 32768f;
                return;
            }
            if (x.Length != Block) return;
            // Hann-windowed spectrum; each band's level is its mean power per bin.
            var re = new double[Block];
            var im = new double[Block];
            for (int i = 0; i < Block; i++)
                re[i] = x[i] / 32768.0 * (0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (Block - 1)));
            Fft(re, im);
            for (int b = 0; b < 10; b++)
            {
                int lo = (int)(Centres[b] / Math.Sqrt(2) * Block / Rate);
                int hi = Math.Min(Block / 2, (int)(Centres[b] * Math.Sqrt(2) * Block / Rate));
                double p = 0;
                for (int k = Math.Max(1, lo); k < hi; k++) p += re[k] * re[k] + im[k] * im[k];
                bandSum[b] += p / Math.Max(1, hi - Math.Max(1, lo));
            }
            blocks++;
            measureLeft--;
        }

        // In-place radix-2 FFT; the length is a power of two.
        private static void Fft(double[] re, double[] im)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j |= bit;
                if (i < j)
                {
                    double t = re[i]; re[i] = re[j]; re[j] = t;
                    t = im[i]; im[i] = im[j]; im[j] = t;
                }
            }
            for (int len = 2; len <= n; len <<= 1)
                for (int i = 0; i < n; i += len)
                    for (int k = 0; k < len / 2; k++)
                    {
                        double a = -2 * Math.PI * k / len, wr = Math.Cos(a), wi = Math.Sin(a);
                        int p = i + k, q = p + len / 2;
                        double tr = re[q] * wr - im[q] * wi, ti = re[q] * wi + im[q] * wr;
                        re[q] = re[p] - tr; im[q] = im[p] - ti;
                        re[p] += tr; im[p] += ti;
                    }
        }

        public void Dispose()
        {
            timer.Dispose();
            Listen(false);
        }
    }
}
