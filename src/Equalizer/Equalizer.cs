/*
 * Holds the single equalizer instance, which processes raw audio buffers in place and exposes its
 * settings for data binding. Gain, clip-protection and on/off properties read and write the
 * application settings directly, raise PropertyChanged and record the time of the change. The gain
 * setters also update the EqualizerEffect parameters and set a flag, so the next ApplyEQ call runs
 * OnFactorChanges. ApplyEQ runs on whichever thread delivers audio and counts the samples it had
 * to clamp. While the equalizer is enabled, a low-priority background thread drains that count
 * every 330 ms into ClipLevelProperty and keeps ApplyingEQ true for a while after each change.
 */
using System;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Windows;
using Renrilin.Audio;

namespace Renrilin.Equalizer
{
    class Equalizer : INotifyPropertyChanged
    {
        /// <summary>
        /// Severity steps that the monitor thread sets from each 330 ms period's clip count: ZERO
        /// for none, ONE for 1 to 500, TWO for 501 to 2000, THREE for more than 2000.
        /// </summary>
        public enum ClipLevel {ZERO, ONE, TWO, THREE};
        private static volatile Equalizer instance;
        private static object syncRoot = new Object();
        /// <summary>
        /// Set by the gain setters and cleared by ApplyEQ, so OnFactorChanges runs on the audio
        /// path at most once per buffer, however many gains changed in between.
        /// </summary>
        private bool changed = false;

        private EqualizerEffect eqEffect;

        private Util.RelayCommand eqToggleCommand;

        /// <summary>
        /// Cached multiplier applied to every sample, equal to 1 - 0.05 × ClipProtectionFactor; for
        /// example, factor 0 gives 1.0 and factor 4 gives 0.8.
        /// </summary>
        private float clipProtectionFactorFloat;
        public int ClipProtectionFactor
        {
            get
            {
                return Properties.Settings.Default.EQClipProtectionFactor;
            }
            set
            {
                if (value == Properties.Settings.Default.EQClipProtectionFactor) return;
                Properties.Settings.Default.EQClipProtectionFactor = value;
                // Only the cached multiplier needs updating here; the effect itself is not
                // touched, so changed is left as it is.
                clipProtectionFactorFloat = 1 - 0.05f * Properties.Settings.Default.EQClipProtectionFactor;
                timeOfEQChange = DateTime.Now;
                NotifyPropertyChanged("ClipProtectionFactor");
            }
        }

        /// <summary>
        /// Created on first access and then reused, so bound controls always get the same command;
        /// canToggle always allows execution.
        /// </summary>
        public Util.RelayCommand EQToggleCommand
        {
            get
            {
                if (eqToggleCommand == null)
                {
                    eqToggleCommand = new Util.RelayCommand(
                        param => this.EQToggle(),
                        param => this.canToggle()
                        );
                }
                return eqToggleCommand;
            }
        }
        void EQToggle()
        {
            if (IsEnabled)
                IsEnabled = false;
            else
                IsEnabled = true;
        }
        bool canToggle()
        {
            return true;
        }


        /// <summary>
        /// ApplyEQ increments this with Interlocked for each clamped channel sample, and the
        /// monitor thread swaps it back to zero, so the two threads can share it.
        /// </summary>
        private int numberOfClips = 0;

        public bool IsEnabled
        {
            get
            {
                return Properties.Settings.Default.EqualizerEnabled;
            }
            set
            {
                    // The setting is written even when the value is unchanged. Starting is
                    // harmless while a thread is alive, because startMonitorThread then does
                    // nothing. Stopping blocks the caller in Join until the loop notices the flag,
                    // which can take up to one 330 ms sleep.
                    Properties.Settings.Default.EqualizerEnabled = value;
                    if (IsEnabled)
                    {
                        startMonitorThread();
                    }
                    else
                    {
                        stopMonitorThread();
                    }

                timeOfEQChange = DateTime.Now;
                NotifyPropertyChanged("IsEnabled");
            }
        }

        public int HiGainFactor
        {
            get
            {
                return Properties.Settings.Default.EQHiGainFactor;
            }
            set
            {
                if (Properties.Settings.Default.EQHiGainFactor == value) return;
                Properties.Settings.Default.EQHiGainFactor = value;
                // The setting is treated as a percentage of the parameter's Maximum, so 50 gives
                // half of Maximum and 100 gives Maximum.
                eqEffect.HiGainFactor.Value = (Properties.Settings.Default.EQHiGainFactor / 100.0f) * eqEffect.HiGainFactor.Maximum;
                NotifyPropertyChanged("HiGainFactor");
                timeOfEQChange = DateTime.Now; changed = true;
            }
        }

        public int MedGainFactor
        {
            get
            {
                return Properties.Settings.Default.EQMedGainFactor;
            }
            set
            {
                if (Properties.Settings.Default.EQMedGainFactor == value) return;
                Properties.Settings.Default.EQMedGainFactor = value;
                eqEffect.MedGainFactor.Value = (Properties.Settings.Default.EQMedGainFactor / 100.0f) * eqEffect.MedGainFactor.Maximum;
                NotifyPropertyChanged("MedGainFactor");
                timeOfEQChange = DateTime.Now; changed = true;
            }
        }

        public int LoGainFactor
        {
            get
            {
                return Properties.Settings.Default.EQLoGainFactor;
            }
            set
            {
                if (Properties.Settings.Default.EQLoGainFactor == value) return;
                Properties.Settings.Default.EQLoGainFactor = value;
                eqEffect.LoGainFactor.Value = (Properties.Settings.Default.EQLoGainFactor / 100.0f) * eqEffect.LoGainFactor.Maximum;
                NotifyPropertyChanged("LoGainFactor");
                timeOfEQChange = DateTime.Now; changed = true;
            }
        }

        public bool ShowEQButton
        {
            get
            {
                return Properties.Settings.Default.ShowEQButton;
            }
            set
            {
                Properties.Settings.Default.ShowEQButton = value;
                // This setter saves the settings at once. The other properties only change the
                // in-memory settings and depend on a later SaveSettings call, such as the one in
                // EqualizerDialog.OnClosing.
                Util.GeneralUtils.SaveSettings();
                NotifyPropertyChanged("ShowEQButton");
            }
        }

        /// <summary>
        /// Time of the last gain, clip-protection or on/off change; the monitor thread compares it
        /// with the current buffering delay to set ApplyingEQ.
        /// </summary>
        DateTime timeOfEQChange = DateTime.Now;


        /// <summary>
        /// Constructor for Equalizer class.
        /// </summary>
        /// 
        private Equalizer()
        {
            eqEffect = new EqualizerEffect();
            eqEffect.SampleRate = 44100.0f;
            // Drive factors are fixed, while gains come from the saved settings using the same
            // percentage mapping as the setters. OnFactorChanges is called directly here because
            // changed starts out false.
            eqEffect.LoDriveFactor.Value = 75;
            eqEffect.MedDriveFactor.Value = 40;
            eqEffect.HiDriveFactor.Value = 30;

            eqEffect.HiGainFactor.Value = (Properties.Settings.Default.EQHiGainFactor / 100.0f) * eqEffect.HiGainFactor.Maximum;
            eqEffect.MedGainFactor.Value = (Properties.Settings.Default.EQMedGainFactor / 100.0f) * eqEffect.MedGainFactor.Maximum;
            eqEffect.LoGainFactor.Value = (Properties.Settings.Default.EQLoGainFactor / 100.0f) * eqEffect.LoGainFactor.Maximum;
            eqEffect.OnFactorChanges();

            clipProtectionFactorFloat = 1 - 0.05f * Properties.Settings.Default.EQClipProtectionFactor;

            // If the equalizer was left enabled in the settings, the first getInstance call also
            // starts the monitor thread.
            if (IsEnabled)
            {
                startMonitorThread();
            }
        }


        /// <summary>
        /// Processes audioData in place as interleaved 16-bit little-endian stereo at 4 bytes per
        /// frame, and returns immediately while the equalizer is disabled.
        /// </summary>
        public void ApplyEQ(byte[] audioData, int len)
        {
            if (!Properties.Settings.Default.EqualizerEnabled) return;
            try
            {
                if (changed)
                {
                    changed = false;
                    eqEffect.OnFactorChanges();
                }

                for (Int32 ii = 0; ii < len; ii += 4) // values are 16 bit ints, which takes two byte spaces, and we have two channels
                {
                    // A trailing partial frame is left untouched: with len 10, the frames at 0 and
                    // 4 are processed, and the loop stops at 8 because 12 exceeds 10.
                    if (ii + 4 > len) break;
                    // Convert to a single float value for Left and Right channel
                    short left = ToShort(audioData[ii], audioData[ii + 1]);
                    short right= ToShort(audioData[ii + 2], audioData[ii + 3]);

                    // Dividing by 32768 maps the full short range onto [-1, 1). Anything still
                    // outside [-1, 1] after equalizing and scaling is clamped below and counted as
                    // a clip.
                    float fLeft = left / 32768f;
                    float fRight = right / 32768f;

                    // Pass through the equalizer
                    eqEffect.Sample(ref fLeft, ref fRight);

                    // clip protection
                    fLeft = fLeft * clipProtectionFactorFloat;
                    fRight = fRight * clipProtectionFactorFloat;

                    if (fLeft > 1.0f)
                    {
                        fLeft = 1.0f;
                        Interlocked.Increment(ref numberOfClips);
                    }
                    else if (fLeft < -1.0f)
                    {
                        fLeft = -1.0f;
                        Interlocked.Increment(ref numberOfClips);
                    }

                    // gather back to Int16
                    left = (short)(fLeft * 32767f);

                    if (fRight > 1.0f)
                    {
                        fRight = 1.0f;
                        Interlocked.Increment(ref numberOfClips);
                    }
                    else if (fRight < -1.0f)
                    {
                        fRight = -1.0f;
                        Interlocked.Increment(ref numberOfClips);
                    }
                    // Scaling back by 32767 turns 1.0 into 32767 and -1.0 into -32767, so every
                    // clamped value fits in a short.
                    right = (short)(fRight * 32767f);

                    FromShort(left, out audioData[ii], out audioData[ii + 1]);
                    FromShort(right, out audioData[ii + 2], out audioData[ii + 3]);
                }
            }
            catch
            {
                // Any exception during processing turns the equalizer off and saves that choice,
                // so later calls return at the first check; the current buffer may be left partly
                // processed.
                Properties.Settings.Default.EqualizerEnabled = false;
                Util.GeneralUtils.SaveSettings();
            }
        }

        /// <summary>
        /// byte1 is the low byte; for example, 0xFE and 0xFF give 0xFFFE, which the cast turns into
        /// -2.
        /// </summary>
        short ToShort(byte byte1, byte byte2) // convert two bytes to one short (in two's complement)
        {
            return (short)((byte2 << 8) + byte1);
        }

        void FromShort(short number, out byte byte1, out byte byte2)
        {
            // Masking the sign-extended value keeps only the wanted byte, so -2 gives byte2 0xFF
            // and byte1 0xFE, the exact inverse of ToShort.
            byte2 = (byte)((number & 0xFF00) >> 8);
            byte1 = (byte)(number & 0x00FF);
        }

        bool applyingEQ;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The monitor thread also calls this for ClipLevelProperty and ApplyingEQ, so handlers can
        /// run off the UI thread.
        /// </summary>
        void NotifyPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public static Equalizer getInstance()
        {
            // Created lazily on the first call; the constructor loads the settings into the effect
            // and may start the monitor thread.
            if (instance == null)
            {
                instance = new Equalizer();
            }
            return instance;
        }


        public bool ApplyingEQ
        {
            get
            {
                return applyingEQ;
            }
            set
            {
                // Notifies only on an actual change, so the monitor's repeated assignments every
                // 330 ms raise no events while the state holds.
                if (value == applyingEQ) return;
                applyingEQ = value; NotifyPropertyChanged("ApplyingEQ");
            }
        }

        public ClipLevel clipLevel;
        public ClipLevel ClipLevelProperty
        {
            get
            {
                return clipLevel;
            }
            set
            {
                // Unlike ApplyingEQ, this raises PropertyChanged on every assignment, and the
                // monitor assigns it every 330 ms.
                clipLevel = value;
                NotifyPropertyChanged("ClipLevelProperty");
            }
        }

        Thread monitorThread;
        bool stopMonitorThreadFlag;

        void startMonitorThread()
        {
            // A new thread is created only when none is running. The stop flag is cleared before
            // Start so that the new loop does not exit right after an earlier stop. clipLevel is
            // reset through the field, so no notification is raised for it.
            if (monitorThread == null || !monitorThread.IsAlive)
            {
                monitorThread = new Thread(monitorThreadEntry);
                monitorThread.Priority = ThreadPriority.Lowest;
                monitorThread.IsBackground = true;
                stopMonitorThreadFlag = false;
                clipLevel = ClipLevel.ZERO;
                monitorThread.Start();
            }
        }

        void stopMonitorThread()
        {
            if (monitorThread != null && monitorThread.IsAlive) // Stop the thread before closing
            {
                stopMonitorThreadFlag = true;
                // Waits for the loop to finish its current sleep, see the flag and run its final
                // ApplyingEQ reset.
                monitorThread.Join();
                clipLevel = ClipLevel.ZERO;
            }
        }

        void monitorThreadEntry()
        {
            // Any exception ends the loop; IsAlive then becomes false, so the next
            // startMonitorThread call creates a fresh thread.
            try
            {
                while (!stopMonitorThreadFlag)
                {
                    Thread.Sleep(330);
                    // Read and reset in one step, so no clip counted meanwhile is lost.
                    int clips = Interlocked.Exchange(ref numberOfClips, 0);

                    // The thresholds count channel samples, not frames, so a frame clipped on both
                    // channels adds 2.
                    if (clips > 2000)
                    {
                        ClipLevelProperty = ClipLevel.THREE;
                    }
                    else if (clips > 500)
                    {
                        ClipLevelProperty = ClipLevel.TWO;
                    }
                    else if (clips > 0)
                    {
                        ClipLevelProperty = ClipLevel.ONE;
                    }
                    else ClipLevelProperty = ClipLevel.ZERO;

                    if (AudioSource.IsInstanceAlive())
                    {
                        // ApplyingEQ stays true while the last change is newer than BufferSize
                        // plus SystemLatency in milliseconds; for example, 1000 and 200 keep it
                        // true for 1.2 s after a change.
                        if (timeOfEQChange.Add(new TimeSpan(0, 0, 0, 0, (int)AudioSource.Instance.BufferSize + Properties.Settings.Default.SystemLatency)) > DateTime.Now)
                        {
                            ApplyingEQ = true;
                        }
                        else
                        {
                            ApplyingEQ = false;
                        }
                    }
                    else { ApplyingEQ = false; }
                }

                if (ApplyingEQ) // when stopping the thread, make sure reset 
                {
                    ApplyingEQ = false;
                }
            }
            catch
            {
            }
        }
    }
}
