/*
 * Binds each panel of the window to a settings object or singleton, so edits go straight to them.
 * It also lists the manually added receivers and opens the add, feedback and update-check actions.
 * Closing saves the settings and resets the HTTP remote once if any remote setting changed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Renrilin.HTTPRemoteControl;
using Renrilin.Video;

namespace Renrilin
{
    /// <summary>
    /// The settings that nothing else in the program sets, and the doors to custom receivers,
    /// feedback and a manual update check. Settings are saved when the window closes.
    /// </summary>
    public partial class OptionsDialog : Window
    {
        private MainWindow mainWindow;
        /// <summary>
        /// Set by RemoteSettingChanged and read only on close, so the remote is reset at most once
        /// and only after a change.
        /// </summary>
        private bool remoteSettingsChanged;

        public OptionsDialog(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            InitializeComponent();
            // Every member of each enum becomes a choice.
            streamingModeBox.ItemsSource = Enum.GetValues(typeof(StreamingModeEnum));
            captureModeBox.ItemsSource = Enum.GetValues(typeof(CaptureModeEnum));
            settingsPanel.DataContext = Properties.Settings.Default;
            controllerPanel.DataContext = DeviceController.Instance;
            videoPanel.DataContext = VLCController.Instance;
            remotePanel.DataContext = HTTPRemote.Instance;
            audioPanel.DataContext = AudioSource.Instance;
            refreshCustomDevices();
        }

        void refreshCustomDevices()
        {
            // A new list each time, so reassigning ItemsSource shows the changes after an add or
            // remove.
            customDeviceBox.ItemsSource = DeviceController.Instance.Devices.Where(d => d.IsManual).ToList();
        }

        private void RemoteSettingChanged(object sender, DataTransferEventArgs e)
        {
            remoteSettingsChanged = true;
        }

        /// <summary>
        /// The boxes preselect the saved device by ID; a choice made after loading is handed to
        /// AudioSource.
        /// </summary>
        private void AudioDeviceChosen(object sender, SelectionChangedEventArgs e)
        {
            AudioDeviceInfo chosen = ((ComboBox)sender).SelectedItem as AudioDeviceInfo;
            // Selections made before the window has loaded are the saved preselection and are not
            // written back; a cleared box gives null and is ignored too.
            if (!IsLoaded || chosen == null || !AudioSource.IsInstanceAlive())
                return;
            // Any box other than the two named ones is the line-out box.
            if (sender == specificEndpointBox)
                AudioSource.Instance.SpecificEndpointDeviceInfo = chosen;
            else if (sender == lineInBox)
                AudioSource.Instance.VCLineInDeviceInfo = chosen;
            else
                AudioSource.Instance.VCLineOutDeviceInfo = chosen;
        }

        private void AddCustomDevice_Click(object sender, RoutedEventArgs e)
        {
            new Dialogs.AddCustomDeviceDialog { Owner = this }.ShowDialog();
            refreshCustomDevices();
        }

        private void RemoveCustomDevice_Click(object sender, RoutedEventArgs e)
        {
            AirplayDevice device = customDeviceBox.SelectedItem as AirplayDevice;
            if (device == null)
                return;
            // Removed by FullName, then the list is rebuilt.
            DeviceController.Instance.RemoveManualDevice(device.FullName);
            refreshCustomDevices();
        }

        private void Feedback_Click(object sender, RoutedEventArgs e)
        {
            Feedback.FeedbackForm form = new Feedback.FeedbackForm();
            form.UserTriggerred = true;
            form.Show();
        }

        private void CheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            Updater.UpdateChecker.Instance.CheckForUpdate(false, mainWindow);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Saved on every close, whether or not anything changed.
            Util.GeneralUtils.SaveSettings();
            if (remoteSettingsChanged && HTTPRemote.IsInstanceAlive())
                HTTPRemote.Instance.Reset();
        }
    }
}
