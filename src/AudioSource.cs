/*
 * Captures the PC's sound with NAudio's WASAPI classes, or with a test IWaveIn, and converts it to
 * 44100 Hz 16-bit stereo PCM. It cuts that stream into packets of 352 frames, runs the equalizer
 * on each packet and sends it to every registered AirplayDevice. The first registration starts
 * capture, and removing the last receiver stops it. Registration runs under syncRoot, while
 * conversion runs on the capture thread under convertLock. Receivers are read from an array
 * snapshot, so sending needs no lock. While capturing, a timer pings all devices, and a change of
 * streaming mode reconnects the streaming receivers so they learn the new latency.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Renrilin
{
    /// <summary>
    /// A sound endpoint of the PC.
    /// </summary>
    class AudioDeviceInfo
    {
        /// <summary>
        /// The Core Audio endpoint ID; createCapture passes it to MMDeviceEnumerator.GetDevice.
        /// </summary>
        public string ID { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Captures the PC's sound and hands it, as packets of 44100 Hz 16-bit stereo PCM, to the
    /// receivers registered with it. Capture runs while at least one receiver is registered.
    /// </summary>
    class AudioSource : INotifyPropertyChanged
    {
        /// <summary>
        /// Frames in one AirPlay packet; a frame is 4 bytes (16-bit stereo).
        /// </summary>
        public const int FramesPerPacket = 352;
        /// <summary>
        /// Milliseconds for both the first ping and the period after it, while a capture runs.
        /// </summary>
        const int PingInterval = 3000;

        /// <summary>
        /// Null before CreateInstance and after Dispose; volatile so every thread sees the current
        /// instance.
        /// </summary>
        private static volatile AudioSource instance;
        public event PropertyChangedEventHandler PropertyChanged;
        public static AudioSource Instance { get { return instance; } }
        /// <summary>
        /// Instance is null outside CreateInstance and Dispose, so callers check this first.
        /// </summary>
        public static bool IsInstanceAlive() { return instance != null; }
        public static AudioSource CreateInstance() { instance = new AudioSource(); return instance; }

        /// <summary>
        /// Stops capture and forgets the receivers before clearing the instance, so no capture
        /// keeps running with no owner.
        /// </summary>
        public static void Dispose()
        {
            AudioSource source = instance;
            if (source == null)
                return;
            source.UnregisterAllDevices();
            instance = null;
        }

        /// <summary>
        /// Guards registration and the start and stop of capture; convertLock guards the
        /// conversion, so the capture thread never waits for a start or stop.
        /// </summary>
        object syncRoot = new object();
        /// <summary>
        /// startCapture takes convertLock inside syncRoot, while the capture handler takes only
        /// convertLock, so the two locks are always taken in that order.
        /// </summary>
        object convertLock = new object();
        /// <summary>
        /// Edited only under syncRoot; after each change receivers is replaced by a fresh array
        /// copy, which capture_DataAvailable reads without a lock.
        /// </summary>
        List<AirplayDevice> registeredDevices = new List<AirplayDevice>();
        volatile AirplayDevice[] receivers = new AirplayDevice[0];
        /// <summary>
        /// Null means idle, and CanModifySettings reads that. The capture handler compares its
        /// source with this field and drops data from a capture that is no longer current.
        /// </summary>
        volatile IWaveIn capture;
        /// <summary>
        /// Kept so stopCapture can remove the same delegate it added.
        /// </summary>
        EventHandler<WaveInEventArgs> dataHandler;
        /// <summary>
        /// True only when createCapture started the SilencePlayer, so stopCapture stops it only
        /// then.
        /// </summary>
        bool playingSilence;
        /// <summary>
        /// captured buffers the raw bytes. converted reads them back in the target format and is
        /// either the same object or a conversion chain over it.
        /// </summary>
        BufferedWaveProvider captured;
        IWaveProvider converted;
        /// <summary>
        /// 352 frames × 4 bytes = 1408 bytes. packetFill counts the bytes filled so far and carries
        /// a partial packet over to the next callback.
        /// </summary>
        byte[] packet = new byte[FramesPerPacket * 4];
        int packetFill;
        /// <summary>
        /// Incremented once per packet; as a ushort it wraps from 65535 to 0.
        /// </summary>
        ushort seqNum;
        Timer pingTimer;

        void NotifyPropertyChanged(string propertyName)
        {
            // Copied to a local so an unsubscription between the null check and the call cannot
            // leave a null handler.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// 2000 is also the size applyStreamingMode gives the default Normal mode.
        /// </summary>
        uint bufferSize = 2000;
        /// <summary>
        /// The latency in ms that the receivers are told on connect; set by StreamingMode.
        /// </summary>
        public uint BufferSize
        {
            get { return bufferSize; }
            // Only applyStreamingMode sets it, so BufferSize always follows the mode.
            private set { bufferSize = value; NotifyPropertyChanged("BufferSize"); }
        }

        uint configuredBufferSize = 2000;
        /// <summary>
        /// The latency in ms used in Custom mode.
        /// </summary>
        public uint ConfiguredBufferSize
        {
            get { return configuredBufferSize; }
            set
            {
                configuredBufferSize = value;
                NotifyPropertyChanged("ConfiguredBufferSize");
                // In other modes the value is only stored; it takes effect when the mode switches
                // to Custom.
                if (streamingMode == StreamingModeEnum.Custom)
                    applyStreamingMode();
            }
        }

        StreamingModeEnum streamingMode = StreamingModeEnum.Normal;
        public StreamingModeEnum StreamingMode
        {
            get { return streamingMode; }
            set
            {
                streamingMode = value;
                NotifyPropertyChanged("StreamingMode");
                // Called even when the mode is unchanged; applyStreamingMode returns early when
                // the size stays the same.
                applyStreamingMode();
            }
        }

        /// <summary>
        /// Sets BufferSize for the mode. Receivers learn a latency only on connect, so the ones
        /// streaming reconnect when it changes.
        /// </summary>
        void applyStreamingMode()
        {
            // Example: Normal to RealTime gives size 500, which differs from 2000, so BufferSize
            // becomes 500 and, if capturing, the receivers reconnect. Normal to Custom with 2000
            // configured changes nothing.
            uint size;
            switch (streamingMode)
            {
                case StreamingModeEnum.RealTime: size = 500; break;
                case StreamingModeEnum.Buffered: size = 5000; break;
                case StreamingModeEnum.Custom: size = configuredBufferSize; break;
                default: size = 2000; break;
            }
            if (size == bufferSize)
                return;
            BufferSize = size;
            // A running capture means at least one receiver is registered. The reconnect is queued
            // on the thread pool so the setter returns without waiting for it.
            if (!CanModifySettings && DeviceController.IsInstanceAlive())
                ThreadPool.QueueUserWorkItem(o => DeviceController.Instance.ReconnectAll());
        }

        CaptureModeEnum captureMode = CaptureModeEnum.WASAPI_LOOPBACK_ON_DEFAULT_OUT_EP;
        public CaptureModeEnum CaptureMode
        {
            get { return captureMode; }
            // createCapture reads the mode, so a change takes effect only at the next start.
            set { captureMode = value; NotifyPropertyChanged("CaptureMode"); }
        }

        /// <summary>
        /// False while capturing: the capture settings apply from the next capture on.
        /// </summary>
        public bool CanModifySettings { get { return capture == null; } }

        AudioDeviceInfo specificEndpointDeviceInfo, vcLineInDeviceInfo, vcLineOutDeviceInfo;
        public AudioDeviceInfo SpecificEndpointDeviceInfo
        {
            get { return specificEndpointDeviceInfo; }
            set { specificEndpointDeviceInfo = value; NotifyPropertyChanged("SpecificEndpointDeviceInfo"); }
        }
        public AudioDeviceInfo VCLineInDeviceInfo
        {
            get { return vcLineInDeviceInfo; }
            set { vcLineInDeviceInfo = value; NotifyPropertyChanged("VCLineInDeviceInfo"); }
        }
        public AudioDeviceInfo VCLineOutDeviceInfo
        {
            get { return vcLineOutDeviceInfo; }
            set { vcLineOutDeviceInfo = value; NotifyPropertyChanged("VCLineOutDeviceInfo"); }
        }

        /// <summary>
        /// Each access enumerates the endpoints afresh and returns a new list.
        /// </summary>
        public List<AudioDeviceInfo> ListOfAllDevices { get { return listDevices(DataFlow.All); } }
        public List<AudioDeviceInfo> ListOfCaptureDevices { get { return listDevices(DataFlow.Capture); } }
        public List<AudioDeviceInfo> ListOfRenderDevices { get { return listDevices(DataFlow.Render); } }

        /// <summary>
        /// The active endpoints; empty where Core Audio cannot be reached.
        /// </summary>
        List<AudioDeviceInfo> listDevices(DataFlow flow)
        {
            List<AudioDeviceInfo> list = new List<AudioDeviceInfo>();
            try
            {
                MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
                // Only endpoints in the Active state are listed.
                foreach (MMDevice endpoint in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
                {
                    list.Add(new AudioDeviceInfo { ID = endpoint.ID, Name = endpoint.FriendlyName });
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("AudioSource: Unable to list the audio endpoints: " + e.Message);
                // Any failure yields an empty list rather than a partial one.
                list.Clear();
            }
            return list;
        }

        /// <summary>
        /// The one seam for tests: when set, AudioSource captures from it instead of the sound card.
        /// </summary>
        public IWaveIn TestCapture { get; set; }

        /// <summary>
        /// A duplicate is ignored. If the start fails, capture stays null and the device stays
        /// registered, so the next registration tries again.
        /// </summary>
        public void RegisterDevice(AirplayDevice device)
        {
            lock (syncRoot)
            {
                if (registeredDevices.Contains(device))
                    return;
                registeredDevices.Add(device);
                receivers = registeredDevices.ToArray();
                if (capture == null)
                    startCapture();
            }
        }

        /// <summary>
        /// Removing an unknown device changes nothing, but if the list is empty stopCapture still
        /// runs; it returns early when no capture exists.
        /// </summary>
        public void UnRegisterDevice(AirplayDevice device)
        {
            lock (syncRoot)
            {
                registeredDevices.Remove(device);
                receivers = registeredDevices.ToArray();
                if (registeredDevices.Count == 0)
                    stopCapture();
            }
        }

        public void UnregisterAllDevices()
        {
            lock (syncRoot)
            {
                registeredDevices.Clear();
                receivers = new AirplayDevice[0];
                stopCapture();
            }
        }

        /// <summary>
        /// Precedence: TestCapture, then the chosen specific endpoint, then the chosen line-in,
        /// else default loopback. Example: SPECIFIC_ENDPOINT with no device chosen falls through to
        /// default loopback. A GetDevice failure propagates to startCapture's catch.
        /// </summary>
        IWaveIn createCapture()
        {
            if (TestCapture != null)
                return TestCapture;
            if (captureMode == CaptureModeEnum.SPECIFIC_ENDPOINT && specificEndpointDeviceInfo != null)
            {
                MMDevice endpoint = new MMDeviceEnumerator().GetDevice(specificEndpointDeviceInfo.ID);
                // A render endpoint is captured through loopback, a capture endpoint directly.
                if (endpoint.DataFlow == DataFlow.Render)
                    return new WasapiLoopbackCapture(endpoint);
                return new WasapiCapture(endpoint);
            }
            if (captureMode == CaptureModeEnum.VIRTUAL_CABLE && vcLineInDeviceInfo != null)
            {
                return new WasapiCapture(new MMDeviceEnumerator().GetDevice(vcLineInDeviceInfo.ID));
            }
            // Loopback delivers nothing while the PC is silent: playing silence keeps packets coming.
            Util.SilencePlayer.start();
            // Set right after starting the player, so a failure after this point still lets
            // stopCapture stop it.
            playingSilence = true;
            return new WasapiLoopbackCapture();
        }

        /// <summary>
        /// Starts the capture and the conversion of its format to 44100 Hz 16-bit stereo.
        /// Called under syncRoot.
        /// </summary>
        void startCapture()
        {
            IWaveIn newCapture;
            try
            {
                newCapture = createCapture();
                lock (convertLock)
                {
                    // ReadFully false makes Read return only the buffered bytes, down to 0, which
                    // ends the packet loop. DiscardOnBufferOverflow drops bytes when the buffer is
                    // full instead of throwing.
                    captured = new BufferedWaveProvider(newCapture.WaveFormat) { ReadFully = false, DiscardOnBufferOverflow = true };
                    WaveFormat format = captured.WaveFormat;
                    // Only exact 44100 Hz 16-bit stereo PCM passes through unchanged. Anything
                    // else goes to float samples, is mapped to 2 channels, resampled and converted
                    // back to 16-bit. Example: 48000 Hz float stereo loopback is only resampled.
                    // Mono input is copied to both outputs, since the multiplexer maps output n to
                    // input n modulo the input count.
                    if (format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16 && format.Channels == 2 && format.SampleRate == 44100)
                    {
                        converted = captured;
                    }
                    else
                    {
                        ISampleProvider samples = captured.ToSampleProvider();
                        if (format.Channels != 2)
                            samples = new MultiplexingSampleProvider(new[] { samples }, 2);
                        if (format.SampleRate != 44100)
                            samples = new WdlResamplingSampleProvider(samples, 44100);
                        converted = new SampleToWaveProvider16(samples);
                    }
                    // A partial packet from an earlier capture must not be completed with new
                    // data.
                    packetFill = 0;
                }
                // The closure carries newCapture so the handler can tell whether its capture is
                // still current.
                dataHandler = (sender, e) => capture_DataAvailable(newCapture, e);
                newCapture.DataAvailable += dataHandler;
                // Assigned before StartRecording so the first callback already passes the source
                // == capture check.
                capture = newCapture;
                newCapture.StartRecording();
            }
            catch (Exception e)
            {
                Trace.TraceError("AudioSource: Unable to start capturing: " + e.Message);
                Util.SignalSender.SendSignal("ErrAudioSourceCaptureStart_" + e.Message);
                // Undoes a partial start: the silence player, the subscription and the field. The
                // early return skips the ping timer.
                stopCapture();
                return;
            }
            pingTimer = new Timer(o => { if (DeviceController.IsInstanceAlive()) DeviceController.Instance.PingAll(); }, null, PingInterval, PingInterval);
            Trace.WriteLine("AudioSource: Capturing " + captured.WaveFormat);
            // Both here and in stopCapture, because CanModifySettings depends on capture.
            NotifyPropertyChanged("CanModifySettings");
        }

        /// <summary>
        /// Called under syncRoot.
        /// </summary>
        void stopCapture()
        {
            // The timer and silence are cleaned up even when no capture exists, which the
            // failed-start path relies on.
            if (pingTimer != null)
            {
                pingTimer.Dispose();
                pingTimer = null;
            }
            if (playingSilence)
            {
                Util.SilencePlayer.stop();
                playingSilence = false;
            }
            IWaveIn oldCapture = capture;
            if (oldCapture == null)
                return;
            // Cleared first, so a callback already running drops its data at the source check.
            capture = null;
            oldCapture.DataAvailable -= dataHandler;
            try
            {
                // A failure is only logged; cleanup continues.
                oldCapture.StopRecording();
            }
            catch (Exception e)
            {
                Trace.TraceError("AudioSource: Unable to stop capturing: " + e.Message);
            }
            // Dispose waits for the capture thread, which may be the one calling here.
            if (oldCapture != TestCapture)
                ThreadPool.QueueUserWorkItem(o => oldCapture.Dispose());
            Trace.WriteLine("AudioSource: Capture stopped");
            NotifyPropertyChanged("CanModifySettings");
        }

        /// <summary>
        /// Converts what the capture delivered and sends every complete packet to each
        /// registered receiver, with the equalizer applied.
        /// </summary>
        void capture_DataAvailable(IWaveIn source, WaveInEventArgs e)
        {
            // Packets are collected under the lock and sent after it is released, so a slow
            // SendAudio never holds convertLock, which startCapture needs.
            List<AudioData> packets = new List<AudioData>();
            lock (convertLock)
            {
                if (source != capture)
                    return;
                captured.AddSamples(e.Buffer, 0, e.BytesRecorded);
                int read;
                do
                {
                    // Fills the rest of the packet until Read returns 0. Example: at 1000 filled,
                    // a read of 408 completes a packet, resets the fill to 0 and loops again. A
                    // read of 200 leaves 1200, and the next read of 0 ends the loop with those
                    // bytes kept for the next callback.
                    read = converted.Read(packet, packetFill, packet.Length - packetFill);
                    packetFill += read;
                    if (packetFill == packet.Length)
                    {
                        // The equalizer works in place on the reused buffer, and the Clone gives
                        // each AudioData its own copy.
                        Renrilin.Equalizer.Equalizer.getInstance().ApplyEQ(packet, packet.Length);
                        packets.Add(new AudioData
                        {
                            AudioPacketBytes = (byte[])packet.Clone(),
                            AudioPacketSize = packet.Length,
                            SeqNum = seqNum++,
                            PacketMetadata = new AudioPacketMetadata { NumberOfFrames = FramesPerPacket, TimeCaptured = DateTime.Now }
                        });
                        packetFill = 0;
                    }
                } while (read > 0);
            }
            // Read once, so every packet of this callback goes to the same receivers even if
            // registration changes meanwhile.
            AirplayDevice[] devices = receivers;
            foreach (AudioData data in packets)
            {
                foreach (AirplayDevice device in devices)
                {
                    // A failing receiver is logged and skipped; the others still get the packet.
                    try
                    {
                        device.SendAudio(data);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError("AudioSource: Unable to send audio to " + device.Name + ": " + ex.Message);
                    }
                }
            }
        }
    }
}
