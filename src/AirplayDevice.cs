using System;
using System.ComponentModel;
using System.Net;
using Renrilin.Utilities;

namespace Renrilin
{
    /// <summary>
    /// One AirPlay receiver: found by Bonjour under a service name "ID@Name", or typed in by the
    /// user as a custom receiver (IsManual) with its address and port.
    /// </summary>
    class AirplayDevice : INotifyPropertyChanged
    {
        public enum DeviceStatus { Disconnected, Connecting, Connected, Disconnecting }
        public enum ConnectedSubState { Standby, Streaming }

        public event PropertyChangedEventHandler PropertyChanged;

        void NotifyPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// A receiver found by Bonjour, e.g. "C3BF447EABE6@Open".
        /// </summary>
        public AirplayDevice(string serviceName)
        {
            fullName = serviceName;
            applySavedSettings();
        }

        /// <summary>
        /// A custom receiver from its saved settings.
        /// </summary>
        public AirplayDevice(string fullName, IPAddress ipAddress, ushort port, bool encryption, bool isOpenSource, bool isAppleTV4OrAbove)
        {
            this.fullName = fullName;
            IsManual = true;
            IPAddress = ipAddress;
            Port = port;
            Encryption = encryption;
            openSource = isOpenSource;
            IsAppleTV4OrAbove = isAppleTV4OrAbove;
            applySavedSettings();
        }

        void applySavedSettings()
        {
            DeviceSettings saved = DeviceSettingsManager.GetSettings(fullName);
            if (saved == null)
                return;
            volume = saved.Volume;
            autoConnect = saved.AutoConnect;
            isHidden = saved.IsHidden;
            DSPDelay = saved.DSPDelay;
            DeviceVerificationKey = saved.DeviceVerificationKey;
            if (saved.Password != null)
            {
                Password = saved.Password;
                SavePassword = true;
            }
        }

        /// <summary>
        /// A service name is valid when it has an ID before '@' and a name after it.
        /// </summary>
        public static bool isNameValid(string serviceName)
        {
            if (serviceName == null)
                return false;
            int at = serviceName.IndexOf('@');
            return at > 0 && at < serviceName.Length - 1;
        }

        string fullName;
        public string FullName
        {
            get { return fullName; }
            set
            {
                fullName = value;
                NotifyPropertyChanged("FullName");
                NotifyPropertyChanged("Name");
            }
        }

        public string Name
        {
            get { return fullName.Substring(fullName.IndexOf('@') + 1); }
        }

        public string UniqueID
        {
            get { return fullName.Split(new[] { '@' }, 2)[0]; }
        }

        public bool IsManual { get; private set; }
        public IPAddress IPAddress { get; private set; }
        public ushort Port { get; private set; }
        public bool Encryption { get; private set; }
        bool openSource;
        public bool IsAppleTV4OrAbove { get; private set; }

        /// <summary>
        /// How many Bonjour announcements refer to this receiver.
        /// </summary>
        public int References { get; set; }
        public int InterfaceIndex { get; set; }
        public string ServiceType { get; set; }
        public string Domain { get; set; }

        public int DSPDelay { get; set; }
        public string Password { get; set; }
        public bool SavePassword { get; set; }
        public string DeviceVerificationKey { get; set; }

        bool autoConnect;
        public bool AutoConnect
        {
            get { return autoConnect; }
            set { autoConnect = value; NotifyPropertyChanged("AutoConnect"); }
        }

        bool isHidden;
        public bool IsHidden
        {
            get { return isHidden; }
            set { isHidden = value; NotifyPropertyChanged("IsHidden"); }
        }

        int volume = 50;
        /// <summary>
        /// 0 to 100; values outside are ignored, as for the master volume. A connected receiver
        /// is told at once.
        /// </summary>
        public int Volume
        {
            get { return volume; }
            set
            {
                if (value > 100 || value < 0)
                    return;
                volume = value;
                NotifyPropertyChanged("Volume");
                if (Status == DeviceStatus.Connected)
                    UpdateVolume();
            }
        }

        // ---- connection (streaming work) ----
        public DeviceStatus Status { get; private set; }
        public ConnectedSubState SubState { get; private set; }
        public bool AllowReconnect { get; set; }
        public bool RemoteControlled { get; set; }
        public uint ActiveRemote { get; private set; }
        public bool Bufferring { get; private set; }
        public int BufferringPercent { get; private set; }
        public LogQueue LogQ { get; private set; }

        RelayCommand connectToggleCommand;
        public RelayCommand ConnectToggleCommand
        {
            get { return connectToggleCommand ?? (connectToggleCommand = new RelayCommand(param => { }, param => true)); }
        }

        public bool IsOpenSource() { return openSource; }
        public void UpdateVolume() { }
        public void Ping() { }
        public void SendAudio(AudioData data) { }
        public void Dispose() { }
    }

    /// <summary>
    /// The recent lines of a receiver's connection log.
    /// </summary>
    class LogQueue
    {
        public string GetAllLog() { throw new NotImplementedException(); }
    }
}
