using System;
using System.Collections.Generic;
using System.ComponentModel;
using NAudio.Wave;

namespace Renrilin
{
    /// <summary>
    /// A sound endpoint of the PC. (Shell.)
    /// </summary>
    class AudioDeviceInfo
    {
        public string ID { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Captures the PC's sound and hands it, as packets, to the receivers registered with it. (Shell: the streaming work fills it in.)
    /// </summary>
    class AudioSource : INotifyPropertyChanged
    {
        private static volatile AudioSource instance;
        public event PropertyChangedEventHandler PropertyChanged;
        public static AudioSource Instance { get { return instance; } }
        public static bool IsInstanceAlive() { return instance != null; }
        public static AudioSource CreateInstance() { instance = new AudioSource(); return instance; }
        public static void Dispose() { instance = null; }

        public uint BufferSize { get; private set; }
        public uint ConfiguredBufferSize { get; set; }
        public StreamingModeEnum StreamingMode { get; set; }
        public CaptureModeEnum CaptureMode { get; set; }
        public bool CanModifySettings { get { return true; } }
        public AudioDeviceInfo SpecificEndpointDeviceInfo { get; set; }
        public AudioDeviceInfo VCLineInDeviceInfo { get; set; }
        public AudioDeviceInfo VCLineOutDeviceInfo { get; set; }
        public List<AudioDeviceInfo> ListOfAllDevices { get { return new List<AudioDeviceInfo>(); } }
        public List<AudioDeviceInfo> ListOfCaptureDevices { get { return new List<AudioDeviceInfo>(); } }
        public List<AudioDeviceInfo> ListOfRenderDevices { get { return new List<AudioDeviceInfo>(); } }

        /// <summary>
        /// The one seam for tests: when set, AudioSource captures from it instead of the sound card.
        /// </summary>
        public IWaveIn TestCapture { get; set; }

        public void RegisterDevice(AirplayDevice device) { }
        public void UnRegisterDevice(AirplayDevice device) { }
        public void UnregisterAllDevices() { }
    }
}
