/*
 * Keeps the default output device busy with endless silent audio through NAudio. `start` replaces
 * any running player, and `stop` releases it. Errors in both are sent as async signals instead of
 * being thrown.
 */
using System;
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Timers;
using Renrilin.Properties;

namespace Renrilin.Utilities
{
    static class SilencePlayer
    {
        private static WaveOutEvent waveOut;
        public static void start()
        {
            try
            {
                // Stops and disposes any previous player first, so only one silent stream is ever
                // playing.
                stop();
                waveOut = new WaveOutEvent();
                waveOut.Init(new WaveProviderSilence());
                waveOut.Play();
                Trace.WriteLine("Silence Activated");
            }
            catch (Exception e)
            {
                SignalSender.SendSignalAsync("Err_SilenceFailed_" + e.Message);
            }
        }
        public static void stop()
        {
            try
            {
                // Safe to call repeatedly; once the player is disposed and nulled, later calls do
                // nothing.
                if (waveOut != null)
                {
                    waveOut.Stop();
                    waveOut.Dispose();
                    waveOut = null;
                }
            }
            catch (Exception e)
            {
                SignalSender.SendSignalAsync("Err_SilenceStopFailed_" + e.Message);
            }
        }
    }

    /// <summary>
    /// An endless stream of zero bytes in NAudio's default wave format.
    /// </summary>
    class WaveProviderSilence : IWaveProvider
    {
        public WaveFormat WaveFormat
        {
            get { return new WaveFormat(); }
        }

        /// <summary>
        /// Zeroes exactly the requested range and always reports it as full, so playback never
        /// reaches an end of stream.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            for (int i = offset; i < (offset + count); i++)
            {
                buffer[i] = 0;
            }
            return count;
        }
    }
}
