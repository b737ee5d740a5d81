/*
 * Tests the equalizer singleton on synthetic 16-bit stereo PCM at 44100 Hz. Tone builds 0.2 s
 * buffers, and Level sends one tone through ApplyEQ and measures the result. Run sets every gain
 * to 50, turns clip protection off and enables the equalizer, then restores the earlier settings,
 * because the singleton's state outlives each test. The tests check that each band moves only its
 * own frequencies, that the defaults are nearly flat, that the disabled path leaves bytes
 * untouched, and that clip protection removes the clips the monitor reports.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Renrilin.Equalizer;
using Xunit;

namespace RenriLin.Tests
{
    public class EqualizerTests
    {
        /// <summary>
        /// 8820 frames are 0.2 s at 44100 Hz; each frame holds 4 bytes.
        /// </summary>
        const int Frames = 8820;

        static byte[] Tone(double amplitude, params double[] freqs)
        {
            var pcm = new byte[Frames * 4];
            for (int i = 0; i < Frames; i++)
            {
                // Sums the sines and scales them. Three tones at 0.2 peak below 0.6 × 32767, and
                // one tone at 0.9 peaks near 29490, so the cast never wraps.
                short s = (short)(amplitude * 32767 * freqs.Sum(f => Math.Sin(2 * Math.PI * f * i / 44100)));
                // Writes the same sample to both channels, low byte first: bytes 4i and 4i+2 get
                // the low byte, 4i+1 and 4i+3 the high byte.
                pcm[4 * i] = pcm[4 * i + 2] = (byte)s;
                pcm[4 * i + 1] = pcm[4 * i + 3] = (byte)(s >> 8);
            }
            return pcm;
        }

        /// <summary>RMS of the left channel over the second half, after the filters settle.</summary>
        static double Level(double freq)
        {
            var pcm = Tone(0.25, freq);
            Equalizer.getInstance().ApplyEQ(pcm, pcm.Length);
            double sum = 0;
            // Measures only frames 4410 to 8819, so the sum is divided by 4410.
            for (int i = Frames / 2; i < Frames; i++)
            {
                sum += Math.Pow(BitConverter.ToInt16(pcm, 4 * i), 2);
            }
            return Math.Sqrt(sum / (Frames / 2));
        }

        static void Run(Action test)
        {
            var eq = Equalizer.getInstance();
            bool enabled = eq.IsEnabled;
            int lo = eq.LoGainFactor, med = eq.MedGainFactor, hi = eq.HiGainFactor, clip = eq.ClipProtectionFactor;
            try
            {
                // The test shows that 50 on every band leaves the signal nearly unchanged.
                eq.LoGainFactor = eq.MedGainFactor = eq.HiGainFactor = 50;
                eq.ClipProtectionFactor = 0;
                eq.IsEnabled = true;
                test();
            }
            finally
            {
                eq.IsEnabled = enabled;
                eq.LoGainFactor = lo; eq.MedGainFactor = med; eq.HiGainFactor = hi; eq.ClipProtectionFactor = clip;
            }
        }

        [Fact]
        public void GainsMoveOnlyTheirBandDefaultsAreFlatAndOffIsUntouched()
        {
            Run(() =>
            {
                var eq = Equalizer.getInstance();
                var mix = Tone(0.2, 60, 1000, 10000);
                var flat = (byte[])mix.Clone();
                eq.ApplyEQ(flat, flat.Length);
                // Steps by 2 bytes, so every sample of both channels must stay within ±2 of the
                // input.
                for (int i = 0; i < mix.Length; i += 2)
                {
                    Assert.InRange(BitConverter.ToInt16(flat, i) - BitConverter.ToInt16(mix, i), -2, 2);
                }

                // Each tuple holds a setter, a frequency that must move and one that must stay
                // within 3%. Lo moves 60 Hz but not 10 kHz; Hi does the reverse.
                foreach (var (set, moved, kept) in new (Action<int>, double, double)[]
                    { (v => eq.LoGainFactor = v, 60, 10000), (v => eq.HiGainFactor = v, 10000, 60) })
                {
                    double m = Level(moved), k = Level(kept);
                    set(100);
                    // At 100 the band's level must rise above 1.5 times the flat level, and at 0
                    // it must fall below 0.7 times.
                    Assert.True(Level(moved) > 1.5 * m);
                    Assert.InRange(Level(kept), 0.97 * k, 1.03 * k);
                    set(0);
                    Assert.True(Level(moved) < 0.7 * m);
                    Assert.InRange(Level(kept), 0.97 * k, 1.03 * k);
                    set(50);
                }

                // Lo is set high before the equalizer is disabled, so byte-for-byte equality shows
                // that a disabled equalizer ignores the gains.
                eq.LoGainFactor = 100;
                eq.IsEnabled = false;
                var off = (byte[])mix.Clone();
                eq.ApplyEQ(off, off.Length);
                Assert.Equal(mix, off);
            });
        }

        /// <summary>
        /// Feeds a loud tone for 1.2 s and returns the highest clip level that the monitor shows
        /// from 0.75 s on, when its window no longer holds audio fed before the call.
        /// </summary>
        static Equalizer.ClipLevel PeakClipLevel()
        {
            var eq = Equalizer.getInstance();
            var peak = Equalizer.ClipLevel.ZERO;
            // The loop runs on wall-clock time, so the number of buffers fed depends on machine
            // speed.
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 1200)
            {
                var pcm = Tone(0.9, 1000);
                eq.ApplyEQ(pcm, pcm.Length);
                if (clock.ElapsedMilliseconds > 750 && eq.ClipLevelProperty > peak) peak = eq.ClipLevelProperty;
            }
            return peak;
        }

        [Fact]
        public void ClipProtectionRemovesCountedClips()
        {
            Run(() =>
            {
                var eq = Equalizer.getInstance();
                // With Med at 100, the 0.9-amplitude 1 kHz tone clips. Clip protection at 10 must
                // then bring the peak clip level back to ZERO.
                eq.MedGainFactor = 100;
                Assert.NotEqual(Equalizer.ClipLevel.ZERO, PeakClipLevel());
                eq.ClipProtectionFactor = 10;
                Assert.Equal(Equalizer.ClipLevel.ZERO, PeakClipLevel());
            });
        }
    }
}
