/*
 * Keeps one observable list of streaming devices and drives their connect, disconnect, reconnect
 * and volume as a group. Devices come from two sources: a Zeroconf browse for "_raop._tcp"
 * services, handled by ServiceFound and ServiceLost, and the saved manual device settings, handled
 * by loadDeviceListWithManualDevices. Each new device's PropertyChanged is wired to
 * device_PropertyChanged, which folds all device states into one controller Status; the Status
 * setter then mutes or unmutes speakers and stops the license timer. Browse callbacks, pings and
 * timers run off the UI thread, so ServiceFound and ServiceLost change the list through the WPF
 * dispatcher and many loops walk a ToArray snapshot. The one instance is built by CreateInstance
 * and torn down by the static Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using System.Windows;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;
using Mono.Zeroconf;
using Renrilin.Utilities;
using Renrilin;
using System.Collections.ObjectModel;

namespace Renrilin
{
    //DeviceController is singleton
    class DeviceController : INotifyPropertyChanged
    {
        /// <summary>
        /// The single device list, exposed through Devices. The lookup methods match entries by
        /// FullName, UniqueID or ActiveRemote, and findServiceInList matches them by the part of a
        /// service name before '@'. The static Dispose sets it to null.
        /// </summary>
        ObservableCollection<AirplayDevice>   devices;
        /// <summary>
        /// Created in the constructor and disposed by the static Dispose; no other member here uses
        /// it.
        /// </summary>
        DACPServer                              DacpServer;
        /// <summary>
        /// Zeroconf browser created by startBrowser. refreshBrowsing disposes it and creates a new
        /// one, and the static Dispose releases it.
        /// </summary>
        ServiceBrowser                      browser;

        /// <summary>
        /// Backing delegate for the PropertyChanged event; it is null while nobody is subscribed.
        /// </summary>
        private PropertyChangedEventHandler propertyChanged;

        /// <summary>
        /// The add and remove accessors use a compare-and-swap loop so that handlers can subscribe
        /// or unsubscribe from several threads without losing an update. If another thread changes
        /// propertyChanged between the read and the CompareExchange, the exchange fails and the
        /// loop retries with the newer list.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged{
            add{
                PropertyChangedEventHandler originalHandler = this.propertyChanged;
                PropertyChangedEventHandler expected;

                do{
                    expected = originalHandler;
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler) Delegate.Combine(expected, value);
                    // CompareExchange returns the value it found. The loop ends only when that
                    // value equals expected, which means updated was actually stored.
                    originalHandler = Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.propertyChanged, updated, expected);
                } while (originalHandler != expected);
            }
            remove{
                PropertyChangedEventHandler originalHandler = this.propertyChanged;
                PropertyChangedEventHandler expected;

                do{
                    expected = originalHandler;
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler) Delegate.Remove(expected, value);
                    // The remove accessor uses the same retry rule as add. Delegate.Remove returns
                    // null once the last handler is gone, so propertyChanged becomes null and
                    // NotifyPropertyChanged then skips the call.
                    originalHandler = Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.propertyChanged, updated, expected);
                } while (originalHandler != expected);
            }
        }


        /// <summary>
        /// The setter raises the change notice even when the new value equals the old one.
        /// </summary>
        public SignalStrengthEnum SendingSignalStrength
        {
            get
            {
                return sendingSignalStrength;
            }
            set
            {
                sendingSignalStrength = value;
                NotifyPropertyChanged("SendingSignalStrength");
            }
        }

        /// <summary>
        /// Kept in the application settings rather than a field, so the value persists, and every
        /// set saves the settings immediately.
        /// </summary>
        public bool ShowMasterPanel
        {
            get
            {
                return Renrilin.Global.Settings.Default.ShowMasterPanel;
            }

            set
            {
                Renrilin.Global.Settings.Default.ShowMasterPanel = value;
                Util.GeneralUtils.SaveSettings();
                NotifyPropertyChanged("ShowMasterPanel");
                // Setting MasterVolume to itself re-runs the setter now that the panel state has
                // changed, so the devices take the level the panel now gives: the stored one when
                // shown, 100 when hidden.
                MasterVolume = masterVolume;
            }
        }

        DeviceControllerStatusEnum status;

        /// <summary>
        /// The setter raises the notice first and then applies side effects for the new value. It
        /// runs them on every set, so the code here assigns Status only when findStatus returns a
        /// different value.
        /// </summary>
        public DeviceControllerStatusEnum Status
        {
            get
            {
                return status;
            }
            set
            {
                status = value;

                NotifyPropertyChanged("Status");

                // Muting needs AutoMute on and a live audio source that captures the default
                // output endpoint by WASAPI loopback. IsInstanceAlive is checked before Instance
                // is read.
                if (status == DeviceControllerStatusEnum.Connected && Renrilin.Global.Settings.Default.AutoMute 
                    && AudioSource.IsInstanceAlive() && AudioSource.Instance.CaptureMode == CaptureModeEnum.WASAPI_LOOPBACK_ON_DEFAULT_OUT_EP )
                    Util.AudioHelper.MuteSpeakers();

                if (status == DeviceControllerStatusEnum.Disconnected)
                {
                    // Unmuting uses the same three conditions as muting. The license timer stops
                    // on every move to Disconnected, whether or not the speakers were touched.
                    if (Renrilin.Global.Settings.Default.AutoMute && AudioSource.IsInstanceAlive() && AudioSource.Instance.CaptureMode == CaptureModeEnum.WASAPI_LOOPBACK_ON_DEFAULT_OUT_EP )
                        Util.AudioHelper.UnMuteSpeakers();
                    LicenseChecker.stopTimer();
                }
            }
        }

        Util.RelayCommand connectToggleCommand;
        /// <summary>
        /// Built lazily on first read and then reused. canConnect always returns true, so the
        /// command is always enabled and connectToggle chooses the action from Status.
        /// </summary>
        public Util.RelayCommand ConnectToggleCommand
        {
            get
            {
                return connectToggleCommand ?? (connectToggleCommand = new Util.RelayCommand(param => connectToggle(), param => canConnect()));
            }
        }

        private bool canConnect()
        {
            return true;
        }

        /// <summary>
        /// Connected and Connecting both lead to a full disconnect, and Disconnected leads to
        /// ConnectAll(false), which marks the devices as not remote controlled. Disconnecting
        /// matches neither branch, so a toggle during disconnection does nothing.
        /// </summary>
        private void connectToggle()
        {
            if (status == DeviceControllerStatusEnum.Connected || status == DeviceControllerStatusEnum.Connecting)
            {
                DisconnectAll();
            }
            else if (status == DeviceControllerStatusEnum.Disconnected)
            {
                ConnectAll(false);
            }
        }

        /// <summary>
        /// Computed on each read. The code here raises the DeviceCount notice after each add or
        /// remove.
        /// </summary>
        public int DeviceCount
        {
            get { return devices.Count; }
        }

        /// <summary>
        /// Loaded from saved settings when the instance is built, so the last level carries over to
        /// the next run.
        /// </summary>
        private int masterVolume = Renrilin.Global.Settings.Default.MasterVolume;

        /// <summary>
        /// The getter gives 100 while the master panel is hidden and the stored level while it is
        /// shown. For example, a stored 40 reads as 100 with the panel hidden and as 40 with it
        /// shown.
        /// </summary>
        public int MasterVolume
        {
            get
            {
                if (!ShowMasterPanel)
                {
                    return 100;
                }
                else
                {
                    return masterVolume;
                }
            }
            set
            {
                // Values outside 0..100 are dropped silently: nothing is saved and no notice is
                // raised.
                if (value > 100 || value < 0)
                {
                    return;
                }

                // While the panel is hidden only the stored level may be set again, which pushes
                // the effective 100 to the devices; any other level is ignored.
                if (!ShowMasterPanel && value != masterVolume)
                {
                    return;
                }

                // The order is: save the setting, update the field, raise the busy flag, push to
                // the devices. The MasterVolume notice comes last, after every connected device
                // has been asked to update.
                Renrilin.Global.Settings.Default.MasterVolume = value;
                Util.GeneralUtils.SaveSettings();
                masterVolume = value;
                // Every accepted set raises UpdatingVolume and restarts one single-shot 2000 ms
                // timer, so a burst of changes keeps the flag true until 2 s after the last one.
                // For example, sets at 0 s and 1.5 s clear the flag at 3.5 s.
                lock (updatingVolumeLock)
                {
                    UpdatingVolume = true;
                    if (updatingVolumeTimer == null)
                        updatingVolumeTimer = new Timer(updatingVolumeTimerElapsed, null, 2000, 0);
                    else
                        updatingVolumeTimer.Change(2000, 0);
                }

                // Only Connected devices get UpdateVolume; devices that are still Connecting are
                // skipped.
                AirplayDevice[] deviceList = devices.ToArray();
                foreach (AirplayDevice v_device in deviceList)
                {
                    if (v_device.Status == AirplayDevice.DeviceStatus.Connected)
                    {
                        v_device.UpdateVolume();
                    }
                }

                NotifyPropertyChanged("MasterVolume");
            }
        }

        /// <summary>
        /// Stored in settings and saved on each set, the same way as ShowMasterPanel.
        /// </summary>
        public bool BigUI
        {
            get
            {
                return Renrilin.Global.Settings.Default.BigUI;
            }
            set
            {
                Renrilin.Global.Settings.Default.BigUI = value;
                Util.GeneralUtils.SaveSettings();
                NotifyPropertyChanged("BigUI");
            }
        }

        /// <summary>
        /// Compared without regard to case, through ToUpper, with the text before '@' in each
        /// service name in ServiceFound and ServiceLost. A null or empty value turns the check off.
        /// </summary>
        public string IgnoreID
        {
            get; set;
        }

        bool updatingVolume;

        /// <summary>
        /// True from an accepted MasterVolume set until the timer callback clears it. The notice is
        /// raised on every set.
        /// </summary>
        public bool UpdatingVolume
        {
            set
            {
                updatingVolume = value;
                NotifyPropertyChanged("UpdatingVolume");
            }

            get
            {
                return updatingVolume;
            }
        }

        /// <summary>
        /// Guards the timer field and the flag together, so a volume change and the timer callback
        /// do not interleave creating, changing and disposing the timer.
        /// </summary>
        object updatingVolumeLock = new object();
        System.Threading.Timer updatingVolumeTimer;

        /// <summary>
        /// Runs on a thread-pool thread once 2000 ms pass without a restart; a period of 0 makes
        /// the timer fire once. It clears the flag, disposes the timer and nulls the field, so the
        /// next MasterVolume set creates a new timer.
        /// </summary>
        void updatingVolumeTimerElapsed(object state)
        {
            lock (updatingVolumeLock)
            {
                UpdatingVolume = false;
                try
                {
                    if (updatingVolumeTimer != null)
                        updatingVolumeTimer.Dispose();
                }
                finally
                {
                    updatingVolumeTimer = null;
                }
            }
        }

        /// <summary>
        /// Handlers run on the calling thread, which may be a timer, thread-pool or browse callback
        /// thread rather than the UI thread.
        /// </summary>
        void NotifyPropertyChanged(string propertyName)
        {
            // Copying propertyChanged to a local first means a concurrent unsubscribe cannot null
            // the field between the check and the Invoke.
            var handler = propertyChanged;
            if (handler != null)
                handler.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// The value SendingSignalStrength reports until something sets it.
        /// </summary>
        SignalStrengthEnum sendingSignalStrength = SignalStrengthEnum.High;


        /// <summary>
        /// Set by PingAll and cleared when PingAllEntryPoint finishes its pass, so a PingAll that
        /// arrives during a pass returns at once.
        /// </summary>
        bool pingAllInProgress;
        /// <summary>
        /// Set under reconnectLock when ReconnectAll starts, and cleared on both of its exit paths,
        /// so overlapping calls return early.
        /// </summary>
        bool reconnectionInProgress;

        object reconnectLock = new object();
        /// <summary>
        /// Held while findStatus runs and Status is assigned, in device_PropertyChanged,
        /// ServiceLost and loadDeviceListWithManualDevices.
        /// </summary>
        object lockForDevicePropertyChanged = new object();
        object listLock = new object();

        /// <summary>
        /// Manual device entries as last saved. loadDeviceListWithManualDevices replaces the list
        /// with the stored settings; lookups search it by FullName.
        /// </summary>
        List<Utilities.ManualDeviceSettings> manualDeviceList;

        /// <summary>
        /// Makes ServiceFound and ServiceLost run one at a time, so the find-then-add step and the
        /// reference counts are not interleaved between callbacks.
        /// </summary>
        object syncService = new object();

        /// <summary>
        /// Private, so instances come only from CreateInstance. It neither starts browsing nor
        /// loads manual devices; in this class startBrowser is reached only through
        /// refreshBrowsing. LicenseChecker.trialExpired is pointed at this instance's handler. The
        /// DeviceCount notice here reaches no one, because handlers can attach only after
        /// construction.
        /// </summary>
        DeviceController()
        {
            DacpServer = new DACPServer();
            devices = new ObservableCollection<AirplayDevice>();
            manualDeviceList = new List<Utilities.ManualDeviceSettings>();
            Utilities.DeviceSettingsManager.Init();
            LicenseChecker.trialExpired = trialExpired;
            NotifyPropertyChanged("DeviceCount");
        }

        /// <summary>
        /// Returns at once, and the pings run on a thread-pool thread through PingAllEntryPoint. A
        /// call made while a pass is running is dropped.
        /// </summary>
        public void PingAll()
        {
            Trace.WriteLine("PingAll - Enter");
            if (pingAllInProgress)
            {
                return;
            }
            pingAllInProgress = true;
            ThreadPool.QueueUserWorkItem(o => PingAllEntryPoint());
        }

        void PingAllEntryPoint()
        {
            try
            {
                AirplayDevice[] deviceList = devices.ToArray();
                foreach (AirplayDevice v_device in deviceList)
                {
                    // Only devices that are Connected and in the Streaming substate are pinged;
                    // connected devices in other substates are left alone.
                    if (v_device.Status == AirplayDevice.DeviceStatus.Connected &&
                      v_device.SubState == AirplayDevice.ConnectedSubState.Streaming)
                    {
                        v_device.Ping();
                    }
                }
            }
            catch (Exception e)
            {
                // An exception from one device ends the pass for the devices after it. The flag is
                // still cleared, because that line comes after the catch.
                SignalSender.SendSignal("ErrDEvCon352" + e.Message);
            }
            pingAllInProgress = false;
        }

        /// <summary>
        /// An unparsable IP or an empty name returns without saving anything. The full name has the
        /// form postfix@Name: postfix 3 and name Kitchen give '3@Kitchen', which matches the
        /// id@name split used by idForServiceName.
        /// </summary>
        public void AddManualDevice(string ip, ushort port, string Name, Boolean encryption, Boolean digestAuth, Boolean isAppleTV4OrAbove)
        {
            IPAddress tmp;
            if (IPAddress.TryParse(ip, out tmp) == false)
            {
                Trace.WriteLine("DC 307: The IPaddress is invalid");
                return;
            }

            if(Name == null || Name.Length == 0)
            {
                return;
            }

            Utilities.ManualDeviceSettings deviceSetting = new Utilities.ManualDeviceSettings();
            // The same postfix becomes the entry's UniqueID and the part of FullName before '@'.
            uint uniquePostFix = Utilities.ManualDeviceSettingsManager.GenerateUniquePostfix(manualDeviceList);

            deviceSetting.FullName = uniquePostFix + "@" + Name;
            deviceSetting.IPAddress = ip;
            deviceSetting.Port = port;
            deviceSetting.Encryption = encryption;
            deviceSetting.DigestAuth = digestAuth;
            deviceSetting.UniqueID = uniquePostFix;
            deviceSetting.IsAppleTV4OrAbove = isAppleTV4OrAbove;     

            if(manualDeviceList == null)
            {
                manualDeviceList = new List<Utilities.ManualDeviceSettings>();
            }

            // The entry is saved before the reload, because loadDeviceListWithManualDevices
            // replaces manualDeviceList with the saved settings and builds devices from them.
            manualDeviceList.Add(deviceSetting);
            Utilities.ManualDeviceSettingsManager.SaveSettings(manualDeviceList);

            loadDeviceListWithManualDevices();
        }

        /// <summary>
        /// Removes the first entry whose FullName matches; an unknown name leaves the settings
        /// untouched. After saving, the reload disconnects the matching device, disposes it and
        /// drops it from the list.
        /// </summary>
        public void RemoveManualDevice(string FullName)
        {
            if(manualDeviceList == null)
            {
                return;
            }

            Utilities.ManualDeviceSettings device = null;
            foreach(Utilities.ManualDeviceSettings item in manualDeviceList)
            {
                if(item.FullName == FullName)
                {
                    device = item;
                    break;
                }
            }

            if(device != null)
            {
                manualDeviceList.Remove(device);
                Utilities.ManualDeviceSettingsManager.SaveSettings(manualDeviceList);
                loadDeviceListWithManualDevices();
            }
        }

        /// <summary>
        /// Reloads the manual settings from storage and then makes two passes. The first adds a
        /// device for each saved entry whose FullName is not in the list yet. The second disposes
        /// and removes each manual device that no longer has a saved entry. Devices already present
        /// are left as they are, so a second call adds nothing. When no settings are saved (null),
        /// the method returns before both passes and before the DeviceCount notice.
        /// </summary>
        void loadDeviceListWithManualDevices()
        {
            manualDeviceList = Utilities.ManualDeviceSettingsManager.GetSavedSettings();

            if(manualDeviceList == null)
            {
                return;
            }

            foreach(Utilities.ManualDeviceSettings device in manualDeviceList)
            {
                AirplayDevice d = DeviceForFullName(device.FullName);

                if(d == null)
                {
                    IPAddress ipAddress;
                    if (IPAddress.TryParse(device.IPAddress,out ipAddress))
                    {
                        d = new AirplayDevice(device.FullName, ipAddress, device.Port, device.Encryption, device.DigestAuth, device.IsAppleTV4OrAbove);
                        // The handler is wired before the device joins the list, so its Status
                        // changes, including those from the auto-connect just below, update the
                        // controller Status.
                        d.PropertyChanged += device_PropertyChanged;
                        devices.Add(d);

                        // Auto-connect happens when the global setting or the device's own flag is
                        // on, but never for hidden devices. AllowReconnect is set after the
                        // connect starts.
                        if ((Renrilin.Global.Settings.Default.AutoConnect || d.AutoConnect) && (d.IsHidden == false))
                        {
                            d.ConnectToggleCommand.Execute(null);
                            d.AllowReconnect = true;
                        }
                    }
                    else
                    {
                        Trace.TraceError("The IP address of the device could not be parsed:" + device.FullName);
                    }
                }
            }

            // Walks a snapshot because devices is changed inside the loop.
            foreach(AirplayDevice device in devices.ToArray())
            {
                if(device.IsManual == true)
                {
                    bool deviceFound = false;

                    if(ManualDeviceForFullName(device.FullName) != null)
                    {
                        deviceFound = true;
                    }

                    if(deviceFound == false)
                    {
                        // Only Connected devices are toggled off before disposal; a device that is
                        // still Connecting is disposed without a toggle.
                        if(device.Status == AirplayDevice.DeviceStatus.Connected)
                        {
                            device.ConnectToggleCommand.Execute(null);
                        }
                        device.Dispose();
                        devices.Remove(device);

                        // Status is recomputed after each removal, because the removed device may
                        // have been the one that kept the controller Connected or Connecting.
                        lock (lockForDevicePropertyChanged)
                        {
                            DeviceControllerStatusEnum v_status = findStatus();
                            if (Status != v_status)
                            {
                                Status = v_status;
                            }
                        }
                    }
                }
            }

            NotifyPropertyChanged("DeviceCount");
        }

        /// <summary>
        /// Linear search by exact, case-sensitive FullName. It returns the first match, or null
        /// when nothing matches or no settings were loaded.
        /// </summary>
        public Utilities.ManualDeviceSettings ManualDeviceForFullName(string a_FullName)
        {
            if (manualDeviceList == null)
            {
                return null;
            }
            foreach (Utilities.ManualDeviceSettings item in manualDeviceList)
            {
                if (a_FullName == item.FullName)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Walks the live collection and returns the first device with that FullName, or null.
        /// </summary>
        public AirplayDevice DeviceForFullName(string a_FullName)
        {
            foreach (AirplayDevice item in devices)
            {
                if (item.FullName == a_FullName)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Walks the live collection and returns the first device with that UniqueID, or null.
        /// </summary>
        public AirplayDevice DeviceForUniqueID(string a_uniqueID)
        {
            foreach (AirplayDevice item in devices)
            {
                if (item.UniqueID == a_uniqueID)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first device whose ActiveRemote equals the given number, or null.
        /// </summary>
        public AirplayDevice DeviceForActiveRemote(uint a_ActiveRemote)
        {
            foreach (AirplayDevice item in devices)
            {
                if (item.ActiveRemote == a_ActiveRemote)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Creates the browser and attaches ServiceFound and ServiceLost before Browse starts, so
        /// the handlers are in place for the first result. A setup failure shows a message box and
        /// a browse failure is signalled; both are rethrown to the caller. Browse is called with
        /// interface index 0, IPv4 only, for '_raop._tcp' in the 'local' domain.
        /// </summary>
        void startBrowser()
        {
            try
            {
                browser = new ServiceBrowser();

                browser.ServiceAdded   += ServiceFound;
                browser.ServiceRemoved += ServiceLost;
            }
            catch(Exception e)
            {
                Trace.TraceError("Error while Bonjour init in Device Controller. " + e);
                SignalSender.SendSignal("Error_DeviceController_BonjourNotFound" + e.Message);
                System.Windows.MessageBox.Show("There was a problem connecting with Apple Bonjour Service", "RenriLin");
                throw e;
            }

            try
            {
                browser.Browse(0, AddressProtocol.IPv4, "_raop._tcp", "local");
            }
            catch(Exception e)
            {
                SignalSender.SendSignal("BonjourBrowsingFailed");
                Trace.TraceError("Bonjour: Browsing Failed");
                throw e;
            }
            NotifyPropertyChanged("DeviceCount");
        }

        /// <summary>
        /// Returns the live collection rather than a copy, so bound views see adds and removes. It
        /// is null after Dispose.
        /// </summary>
        public ObservableCollection<AirplayDevice> Devices
        {
            get
            {
                return devices;
            }
        }

        /// <summary>
        /// Called through LicenseChecker.trialExpired. It disconnects every connected device that
        /// is not open source, and shows the trial dialog on the UI thread only when at least one
        /// device was actually disconnected.
        /// </summary>
        private void trialExpired()
        {
            SignalSender.SendSignal("TrialExpired");
            if (DisconnectAllButOpenSourceDevices())
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                MainWindow.showTrialDialog()), new object[0]);
            }
        }

        /// <summary>
        /// Returns true when it toggled at least one device. Unlike DisconnectAll, it skips
        /// Connecting devices. An exception ends the loop; devices already toggled stay toggled,
        /// and the result counts them.
        /// </summary>
        public Boolean DisconnectAllButOpenSourceDevices()
        {
            Trace.WriteLine("DiconnectALLBut - Enter");
            Boolean retVal = false;
            try
            {
                AirplayDevice[] deviceList = devices.ToArray();
                foreach (AirplayDevice v_device in deviceList)
                {
                    if (v_device.Status == AirplayDevice.DeviceStatus.Connected &&
                       !v_device.IsOpenSource())
                    {
                        retVal = true;
                        v_device.ConnectToggleCommand.Execute(null);
                    }
                }
            }
            catch (Exception e)
            {
                SignalSender.SendSignal("ErrDEvCon323" + e.Message);
            }
            Trace.WriteLine("DiconnectALLBut - Exit, Return - " + retVal.ToString());
            return retVal;
        }

        /// <summary>
        /// Toggles every Connected or Connecting device and returns true when it touched any.
        /// Exceptions are signalled and swallowed, so a partial pass can still return true or
        /// false.
        /// </summary>
        public Boolean DisconnectAll()
        {
            Trace.WriteLine("DiconnectALL - Enter");
            Boolean retVal = false;
            try
            {
                AirplayDevice[] deviceList = devices.ToArray();
                foreach (AirplayDevice v_device in deviceList)
                {
                    if (v_device.Status == AirplayDevice.DeviceStatus.Connected || v_device.Status == AirplayDevice.DeviceStatus.Connecting)
                    {
                        retVal = true;
                        v_device.ConnectToggleCommand.Execute(null);
                    }
                }
            }
            catch (Exception e)
            {
                SignalSender.SendSignal("ErrDEvCon296" + e.Message);
            }
            Trace.WriteLine("DiconnectALL - Exit, Return - " + retVal.ToString());
            return retVal;
        }

        /// <summary>
        /// Saves each device's settings and then calls Flush. Flush runs even when the loop throws,
        /// because it comes after the catch.
        /// </summary>
        public void SaveAllDeviceSettingsToDisk()
        {
            Trace.WriteLine("SaveAllDeviceSettings - Enter");
            try
            {
                AirplayDevice[] deviceList = devices.ToArray();
                foreach (AirplayDevice v_device in deviceList)
                {
                    saveDeviceSettings(v_device);
                }
            }
            catch (Exception e)
            {
                SignalSender.SendSignal("ErrDEvCon640" + e.Message);
            }
            Utilities.DeviceSettingsManager.Flush();
            Trace.WriteLine("SaveAllDeviceSettings - Exit");
        }

        /// <summary>
        /// The two branches differ only in Password, which is set on the record only when
        /// SavePassword is true. All other fields are the same in both.
        /// </summary>
        void saveDeviceSettings(AirplayDevice device)
        {

            if(device.SavePassword == true)
            {
                Utilities.DeviceSettingsManager.SaveSettings(new Utilities.DeviceSettings 
                { Volume = device.Volume, 
                  FullName = device.FullName, 
                  Name = device.Name, 
                  AutoConnect = device.AutoConnect, 
                  DSPDelay = device.DSPDelay, 
                  IsHidden = device.IsHidden,
                  DeviceVerificationKey = device.DeviceVerificationKey,
                  Password = device.Password
                });
            }
            else
            {
                Utilities.DeviceSettingsManager.SaveSettings(new Utilities.DeviceSettings
                { Volume = device.Volume, 
                  FullName = device.FullName, 
                  Name = device.Name, 
                  AutoConnect = device.AutoConnect, 
                  DSPDelay = device.DSPDelay, 
                  IsHidden = device.IsHidden,
                  DeviceVerificationKey = device.DeviceVerificationKey
                });
            }
        }

        /// <summary>
        /// Cycles each connected device in turn. It toggles the device off, polls once a second, up
        /// to 10 times, for Disconnected, then toggles it back on and sets AllowReconnect. A device
        /// that is not Disconnected after 10 polls is not toggled back on. Devices are handled one
        /// after another on the calling thread, so the call can block about 10 seconds per device.
        /// </summary>
        public void ReconnectAll()
        {
            Trace.WriteLine("ReconnectALL - Enter");
            lock (reconnectLock)
            {
                if (reconnectionInProgress)
                {
                    return;
                }
                reconnectionInProgress = true;
            }

            try
            {
                // With nothing connected there is nothing to cycle. The flag is cleared here
                // because this return skips the clearing at the end.
                if (NumberOfConnectedDevices <= 0)
                {
                    reconnectionInProgress = false;
                    Trace.WriteLine("ReconnectALL - Exit, No connected devices");
                    return;
                }
                AirplayDevice[] deviceList = devices.ToArray();
                foreach (AirplayDevice v_device in deviceList)
                {
                    if (v_device == null) continue;
                    if (v_device.Status == AirplayDevice.DeviceStatus.Connected)
                    {
                        v_device.ConnectToggleCommand.Execute(null);
                        for (int i = 0; i < 10; i++)
                        {
                            if (v_device == null)
                            {
                                break;
                            }
                            if (v_device.Status == AirplayDevice.DeviceStatus.Disconnected)
                            {
                                // A device removed from the list during the wait, for example by
                                // ServiceLost, is not reconnected.
                                if (!devices.Contains(v_device))
                                {
                                    break;
                                }
                                v_device.ConnectToggleCommand.Execute(null);
                                v_device.AllowReconnect = true;
                                break;
                            }
                            Thread.Sleep(1000);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SignalSender.SendSignal("ErrorDEvCon371" + e.Message);
            }
            Trace.WriteLine("ReconnectALL - Exit, Return ");
            reconnectionInProgress = false;
        }

        /// <summary>
        /// Connects each Disconnected device that is not hidden. Before each toggle it records on
        /// the device whether the request came remotely.
        /// </summary>
        public void ConnectAll(Boolean IsRemoteControlled)
        {
            foreach (AirplayDevice v_device in devices)
            {
                
                if (v_device.Status == AirplayDevice.DeviceStatus.Disconnected && !v_device.IsHidden)
                {
                    v_device.RemoteControlled = IsRemoteControlled;
                    v_device.ConnectToggleCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// Counts Connected devices from a snapshot on every read, skipping null entries.
        /// </summary>
        public int NumberOfConnectedDevices
        {
            get
            {
                int noOfConnectedDevices = 0;
                AirplayDevice[] deviceList = devices.ToArray();
                foreach (AirplayDevice v_device in deviceList)
                {
                    if (v_device != null && v_device.Status == AirplayDevice.DeviceStatus.Connected)
                    {
                        noOfConnectedDevices++;
                    }
                }
                return noOfConnectedDevices;
            }
        }

        /// <summary>
        /// Runs on whichever thread raised the device's PropertyChanged, and only Status changes
        /// are handled. The controller Status is assigned only when it differs, so the setter's
        /// mute and license side effects fire once per real change.
        /// </summary>
        private void device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            lock (lockForDevicePropertyChanged)
            {
                if (e.PropertyName == "Status")
                {
                    DeviceControllerStatusEnum v_status = findStatus();

                    if (Status != v_status)
                    {
                        Status = v_status;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the state of the first device in list order that is Connecting, Disconnecting or
        /// Connected, skipping devices in other states. The result depends on order: [Connected,
        /// Connecting] gives Connected, while [Connecting, Connected] gives Connecting. An empty
        /// list, or one with no device in those three states, gives Disconnected.
        /// </summary>
        DeviceControllerStatusEnum findStatus()
        {
            AirplayDevice[] deviceList = devices.ToArray();
            foreach (AirplayDevice v_device in deviceList)
            {
                if (v_device.Status == AirplayDevice.DeviceStatus.Connecting)
                {
                    return DeviceControllerStatusEnum.Connecting;
                }
                else if (v_device.Status == AirplayDevice.DeviceStatus.Disconnecting)
                {
                    return DeviceControllerStatusEnum.Disconnecting;
                }
                else if (v_device.Status == AirplayDevice.DeviceStatus.Connected)
                {
                    return DeviceControllerStatusEnum.Connected;
                }
            }
            return DeviceControllerStatusEnum.Disconnected;
        }

        /// <summary>
        /// Restarts discovery from scratch. The old browser is disposed, with failures only logged
        /// and signalled, and every device is disconnected if needed before the list is rebuilt. A
        /// failure in startBrowser propagates to the caller.
        /// </summary>
        public void refreshBrowsing()
        {
            try
            {
                if (browser != null) browser.Dispose();
            }
            catch (Exception e)
            {
                Trace.TraceError("DC: Unable to Dispose Browser during rrefresh" + e.Message);
                SignalSender.SendSignal("DC_Unable_Dispose_Browser_Refresh" + e.Message);
            }

            if (devices != null)
            {
                foreach (AirplayDevice v_device in devices)
                {
                    if (v_device != null)
                    {
                        // Both Connected and Connecting devices are toggled, the same as in
                        // DisconnectAll.
                        if (v_device.Status == AirplayDevice.DeviceStatus.Connected || v_device.Status == AirplayDevice.DeviceStatus.Connecting)
                        {
                            v_device.ConnectToggleCommand.Execute(null);
                        }

                        // Saved first, as in ServiceLost, so the rebuilt devices come back with it.
                        saveDeviceSettings(v_device);
                        v_device.Dispose();
                    }
                }
            }
            if (AudioSource.IsInstanceAlive())
            {
                AudioSource.Instance.UnregisterAllDevices();
            }
            // Devices are saved, disposed and unregistered from the audio source before the list is
            // cleared. Manual devices are then rebuilt from the saved settings before Bonjour
            // browsing restarts.
            devices.Clear();

            loadDeviceListWithManualDevices();

            // Status is set to Disconnected directly rather than through findStatus. The setter's
            // unmute and license-timer stop therefore run even when Status was already
            // Disconnected.
            Status = DeviceControllerStatusEnum.Disconnected;
            try { startBrowser(); }
            catch (Exception e) { throw e; }

            NotifyPropertyChanged("DeviceCount");
        }


        /// <summary>
        /// Called by the browser for each advertisement, under syncService. Names that fail
        /// isNameValid or match IgnoreID are dropped. If the id before '@' matches an existing
        /// device, that device's References goes up and it takes the new full name; otherwise a new
        /// device with References 1 is added on the UI thread.
        /// </summary>
        public void ServiceFound(object o, ServiceBrowseEventArgs args)
        {
            lock (syncService)
            {
                Trace.WriteLine("Device Controller: Service Found:" + args.Service.Name);
                if (!AirplayDevice.isNameValid(args.Service.Name))
                {
                    Trace.WriteLine("Device Controller: Invalid Service Name: " + args.Service.Name);
                    SignalSender.SendSignal("ErrorInvalidServiceName_" + args.Service.Name);
                    return;
                }
                try
                {
                    if (IgnoreID != null && IgnoreID.Length > 0)
                    {
                        // For example, with IgnoreID 'ab12' a service named 'AB12@Living Room' is
                        // skipped. An exception during the check also drops the service.
                        if (args.Service.Name.Split('@')[0].ToUpper() == IgnoreID.ToUpper())
                        {
                            Trace.WriteLine("Ignore ID Matched 923");
                            return;
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.TraceError("Unable to check ignore ID 929: " + e.Message);
                    return;
                }
                int index = findServiceInList(args.Service.Name);
                if (index == -1)
                {
                    // Browse details are copied onto the device and its handler is wired before it
                    // joins the list.
                    AirplayDevice device = new AirplayDevice(args.Service.Name);
                    device.References = 1;
                    device.InterfaceIndex = args.Service.NetworkInterface;
                    device.ServiceType = args.Service.RegType;
                    device.Domain = args.Service.ReplyDomain;
                    device.PropertyChanged += device_PropertyChanged;

                    // If WaitForCurrentAppToComeAlive returns false, the process signals, waits 3
                    // seconds and exits with code 1.
                    if (EnvironmentCheck.WaitForCurrentAppToComeAlive() == false)
                    {
                        SignalSender.SendSignal("ERR_DC_EV_EXIT1");
                        System.Threading.Thread.Sleep(3000);
                        System.Environment.Exit(1);
                    }

                    // Dispatcher.Invoke blocks this callback thread until the add and any
                    // auto-connect finish on the UI thread, so the DeviceCount notice below comes
                    // after the add.
                    Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(
                        delegate()
                        {
                            devices.Add(device);

                            if (Renrilin.Global.Settings.Default.AutoConnect || device.AutoConnect)
                            {
                                if (!device.IsHidden)
                                {
                                    device.ConnectToggleCommand.Execute(null);
                                    device.AllowReconnect = true;
                                }
                            }
                        }));
                    Trace.WriteLine("Device Controller: New Device Added: " + args.Service.Name);
                    NotifyPropertyChanged("DeviceCount");
                }
                else
                {
                    Trace.WriteLine("Device Controller: Duplicate device: " + args.Service.Name);
                    Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                        new Action(
                            delegate
                            {
                                // A repeated advertisement raises the count instead of adding a
                                // second device, and ServiceLost then needs the same number of
                                // losses before it removes the device.
                                devices[index].References += 1;

                                // The stored FullName is replaced when the id matches but the rest
                                // differs, for example '1A@Den' replacing '1A@Kitchen'.
                                if (devices[index].FullName != args.Service.Name)
                                {
                                    devices[index].FullName = args.Service.Name;
                                }
                            }));
                }
            }
        }

        /// <summary>
        /// Reverses ServiceFound under the same lock and with the same IgnoreID check. It
        /// decrements References and tears the device down only when the count reaches 0. A loss
        /// for an id that is not in the list does nothing.
        /// </summary>
        public void ServiceLost(object o, ServiceBrowseEventArgs args)
        {
            lock (syncService)
            {
                Trace.WriteLine("Service Lost: " + args.Service.Name);
                try
                {
                    if (IgnoreID != null && IgnoreID.Length > 0)
                    {
                        if (args.Service.Name.Split('@')[0].ToUpper() == IgnoreID.ToUpper())
                        {
                            Trace.WriteLine("Ignore ID Matched 1032");
                            return;
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.TraceError("Unable to check ignore ID 1039: " + e.Message);
                    return;
                }
                int index = findServiceInList(args.Service.Name);
                if (index != -1)
                {
                    AirplayDevice device = devices[index];
                    try
                    {
                        // A failure while setting References is signalled, and the check below
                        // still runs with whatever count the device holds.
                        device.References -= 1;
                    }
                    catch (Exception e)
                    {
                        SignalSender.SendSignalAsync("EXC_DC_SL_1_" + e.Message);
                    }
                    // A device found twice has References 2. The first loss leaves 1 and only
                    // logs; the second reaches 0 and removes the device.
                    if (device.References == 0)
                    {
                        // Only Connected devices are toggled. Save, dispose and unregister then
                        // happen in that order, before the list removal on the UI thread.
                        if (device.Status == AirplayDevice.DeviceStatus.Connected)
                            device.ConnectToggleCommand.Execute(null);

                        saveDeviceSettings(device);
                        device.Dispose();
                        if (AudioSource.IsInstanceAlive())
                            AudioSource.Instance.UnRegisterDevice(device);

                        Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                            delegate()
                            {
                                devices.Remove(device);

                            }));
                        Trace.WriteLine("Service Removed: " + args.Service.Name);
                        // Status is recomputed after the removal is queued on the UI thread.
                        // Dispatcher.Invoke is synchronous, so the device is already gone from the
                        // list by then. It is computed and set under the same lock as in
                        // device_PropertyChanged, and only when it changes.
                        lock (lockForDevicePropertyChanged)
                        {
                            DeviceControllerStatusEnum v_status = findStatus();
                            if (Status != v_status)
                            {
                                Status = v_status;
                            }
                        }
                        NotifyPropertyChanged("DeviceCount");
                    }
                    else
                        Trace.WriteLine("Service Not Removed, as there are pending references: " + args.Service.Name);
                }
            }
        }

        /// <summary>
        /// Compares only the id part of the service name with each device's UniqueID, so
        /// '1A2B@Kitchen' and '1A2B@Den' both find the device with UniqueID '1A2B'. It returns the
        /// index, or -1 when nothing matches or anything throws.
        /// </summary>
        int findServiceInList(string serviceName)
        {
            try
            {
                for (int i = 0; i < devices.Count; i++)
                {
                    if (idForServiceName(serviceName).Equals(devices[i].UniqueID))
                    {
                        return i;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("DC 1190; " + e.Message);
            }
            return -1;
        }

        private string friendlyNameForServiceName(String serviceName)
        {
            try
            {
                return serviceName.Split(new[] { '@' }, 2)[1];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the text before the first '@'; a name without '@' comes back whole, so 'abc'
        /// gives 'abc'. A null name throws inside the try and returns null.
        /// </summary>
        private string idForServiceName(String serviceName)
        {
            try
            {
                return serviceName.Split(new[] { '@' }, 2)[0];
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Static teardown of the stored instance. The disposing flag makes repeat calls return
        /// early. The browser is disposed with failures logged and signalled, each device is
        /// disposed and the list is set to null, and then the audio source and DacpServer are
        /// disposed. The instance field itself stays set.
        /// </summary>
        public static void Dispose()
        {
            if (instance != null)
            {
                if (instance.disposing)
                {
                    return;
                }
                instance.disposing = true;

                try { instance.browser.Dispose(); }
                catch (Exception e)
                {
                    Trace.TraceError("DC: Unable to Dispose Browser" + e.Message);
                    SignalSender.SendSignal("DC_Unable_Dispose_Browser" + e.Message);
                }
                if (instance.devices != null)
                {
                    foreach (AirplayDevice v_device in instance.devices)
                    {
                        if (v_device != null)
                        {
                            v_device.Dispose();
                        }
                    }
                    instance.devices = null;
                }
                if (AudioSource.IsInstanceAlive())
                {
                    AudioSource.Dispose();
                }
                instance.DacpServer.Dispose();
            }
        }

        /// <summary>
        /// Set once by Dispose and never cleared, so the teardown runs at most once per instance.
        /// </summary>
        private bool disposing;



        //singleton
        private static volatile DeviceController instance;
        private static object syncRoot = new Object();

        /// <summary>
        /// True once CreateInstance has run; Dispose does not reset it.
        /// </summary>
        public static bool IsInstanceAlive()
        {
            if (instance != null)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the stored field as it is: null before CreateInstance, and never creating an
        /// instance itself.
        /// </summary>
        public static DeviceController Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Each call builds a new controller and makes it the stored instance.
        /// </summary>
        public static DeviceController CreateInstance()
        {
            instance = new DeviceController();
            return instance;
        }
    }
}
