using System;

namespace Renrilin.Audio
{
    /// <summary>
    /// Three-band equalizer for stereo float samples. Each channel is split at fixed crossovers
    /// (250 Hz and 4 kHz) by 2-pole low-pass filters, the upper bands taken by subtraction, so
    /// low + mid + high add back to the input exactly; each band is scaled by its gain and
    /// shaped by its drive, then the bands are summed.
    /// </summary>
    class EqualizerEffect
    {
        /// <summary>
        /// One setting of the effect; the caller keeps Value within 0..Maximum.
        /// </summary>
        public class Factor
        {
            public float Value;
            public float Maximum;
            public Factor(float value, float maximum) { Value = value; Maximum = maximum; }
        }

        const float LoCrossover = 250f, HiCrossover = 4000f;

        public float SampleRate = 44100f;

        /// <summary>
        /// Drive, 0..100: soft saturation of a boosted band only. A band at or below unity gain
        /// stays linear; above it, tanh of the boosted band is mixed in by drive % times the boost
        /// over unity (at most all of it), so boosted peaks round off rather than grow linearly.
        /// </summary>
        public Factor LoDriveFactor = new Factor(0, 100), MedDriveFactor = new Factor(0, 100), HiDriveFactor = new Factor(0, 100);

        /// <summary>
        /// Band gain, 0..12: the gain in dB is Value - 6, so half of Maximum is flat and the
        /// range is -6 dB to +6 dB.
        /// </summary>
        public Factor LoGainFactor = new Factor(6, 12), MedGainFactor = new Factor(6, 12), HiGainFactor = new Factor(6, 12);

        readonly float[] gain = { 1, 1, 1 }, saturation = new float[3];
        // Left channel's low and high crossover, then the right channel's.
        readonly LowPass[] splits = { new LowPass(), new LowPass(), new LowPass(), new LowPass() };

        /// <summary>
        /// Takes in the factors' values and the sample rate; filter states are kept, so a change
        /// while playing does not click.
        /// </summary>
        public void OnFactorChanges()
        {
            Factor[] gains = { LoGainFactor, MedGainFactor, HiGainFactor };
            Factor[] drives = { LoDriveFactor, MedDriveFactor, HiDriveFactor };
            for (int band = 0; band < 3; band++)
            {
                gain[band] = (float)Math.Pow(10, (gains[band].Value - gains[band].Maximum / 2) / 20);
                saturation[band] = Math.Min(1, drives[band].Value / 100 * Math.Max(0, gain[band] - 1));
            }
            for (int ch = 0; ch < 2; ch++)
            {
                splits[2 * ch].Set(LoCrossover, SampleRate);
                splits[2 * ch + 1].Set(HiCrossover, SampleRate);
            }
        }

        public void Sample(ref float left, ref float right)
        {
            left = Process(left, splits[0], splits[1]);
            right = Process(right, splits[2], splits[3]);
        }

        float Process(float x, LowPass loSplit, LowPass hiSplit)
        {
            float low = loSplit.Process(x);
            float mid = hiSplit.Process(x - low);
            float high = x - low - mid;
            return Band(low, 0) + Band(mid, 1) + Band(high, 2);
        }

        float Band(float x, int band)
        {
            float y = gain[band] * x;
            if (saturation[band] > 0)
            {
                y += saturation[band] * ((float)Math.Tanh(y) - y);
            }
            return y;
        }

        /// <summary>
        /// Butterworth (Q = 0.707) 2-pole low-pass, bilinear transform, transposed direct form II.
        /// </summary>
        class LowPass
        {
            float b0, b1, a1, a2, z1, z2;

            public void Set(float cutoff, float sampleRate)
            {
                double w0 = 2 * Math.PI * cutoff / sampleRate;
                double alpha = Math.Sin(w0) / Math.Sqrt(2), cos = Math.Cos(w0), a0 = 1 + alpha;
                b0 = (float)((1 - cos) / 2 / a0);
                b1 = 2 * b0;
                a1 = (float)(-2 * cos / a0);
                a2 = (float)((1 - alpha) / a0);
            }

            public float Process(float x)
            {
                float y = b0 * x + z1;
                z1 = b1 * x - a1 * y + z2;
                z2 = b0 * x - a2 * y;
                return y;
            }
        }
    }
}
