/*
 * Generates a synthetic capture source. A 10 ms timer computes how many frames are due from the
 * wall-clock time since start, builds them from a 1 kHz sine of amplitude 8000, and raises
 * DataAvailable with the bytes. Because each delivery is based on elapsed time rather than tick
 * count, the output stays at real-time rate despite timer jitter. A shared lock ties start,
 * delivery and stop together.
 */
using System;
using System.Threading;
using NAudio.Wave;

namespace RenriLin.Tests
{
    /// <summary>
    /// A capture that delivers a 1 kHz tone, 44100 Hz 16-bit stereo, in real time until stopped.
    /// </summary>
    class ToneWaveIn : IWaveIn
    {
        object sync = new object();
        Timer timer;
        DateTime start;
        /// <summary>
        /// Total frames delivered since StartRecording. It also serves as the sine phase, so
        /// consecutive buffers join without a jump.
        /// </summary>
        long frames;

        public WaveFormat WaveFormat { get; set; } = new WaveFormat(44100, 16, 2);
        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public void StartRecording()
        {
            lock (sync)
            {
                start = DateTime.UtcNow;
                frames = 0;
                timer = new Timer(o => deliver(), null, 0, 10);
            }
        }

        void deliver()
        {
            lock (sync)
            {
                // Frames due minus frames delivered. For example, at 25 ms with 882 already sent,
                // 1102.5 − 882 truncates to 220 frames, or 880 bytes.
                int count = (int)((DateTime.UtcNow - start).TotalSeconds * 44100 - frames);
                // A timer callback that runs after StopRecording sees the null timer and delivers
                // nothing.
                if (timer == null || count <= 0)
                    return;
                byte[] buffer = new byte[count * 4];
                for (int i = 0; i < buffer.Length; i += 4, frames++)
                {
                    short sample = (short)(8000 * Math.Sin(2 * Math.PI * 1000 * frames / 44100.0));
                    // Writes the same sample, little-endian, to both channels of the frame.
                    buffer[i] = buffer[i + 2] = (byte)sample;
                    buffer[i + 1] = buffer[i + 3] = (byte)(sample >> 8);
                }
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
            }
        }

        public void StopRecording()
        {
            lock (sync)
            {
                timer?.Dispose();
                timer = null;
            }
            // Raised outside the lock, after the timer is gone.
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void Dispose()
        {
            StopRecording();
        }
    }
}
