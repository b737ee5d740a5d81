/*
 * Runs the main window as a tray flyout: clicking the tray icon toggles it, losing focus hides it,
 * and each time it opens it is placed next to an anchor point on whichever screen holds that
 * point, with its height capped to fit that screen. The constructor binds the panels to the
 * device, audio, video and equalizer singletons and subscribes to power and session events. On
 * suspend or logoff those events unregister audio devices and disconnect everything. Loading
 * refreshes browsing, shows the tray icon and closes the splash screen, while closing tears down
 * the dialogs, the tray icon, the updater and the device connections in a fixed order. A
 * window-procedure hook stops the non-client area from responding to the mouse.
 */
#pragma warning disable 1591

namespace Renrilin {
    using Microsoft.VisualBasic;
    using Microsoft.Win32;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Shapes;
    using System.Windows;
    using Path = System.IO.Path;
    using System.IO;
    using Util;
    using Microsoft.Win32.SafeHandles;
    using System.Threading;
    using System.Diagnostics.Tracing;
    using Renrilin.Utilities;
    using Renrilin.Video;
    using Renrilin.Dialogs;
    using Renrilin.Equalizer;
    using System.Windows.Forms;
    using Color = System.Drawing.Color;
    using Application = System.Windows.Application;
    using MessageBox = System.Windows.MessageBox;

public partial class MainWindow : Window {
        /// <summary>
        /// Imported so IsOverClientArea can get the default hit-test answer directly, without going
        /// through the hook installed on this window.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "DefWindowProc")]
        private static extern IntPtr DefWindowProc(IntPtr hWnd, int uMsg, IntPtr wParam, IntPtr lParam);
        public const string BuyURL = "http://checkout.example/CHECKOUT.html";
        /// <summary>
        /// Win32 message and hit-test codes used by WndProc; the four button-down values are
        /// compared with the high word of a WM_SETCURSOR lParam.
        /// </summary>
        private const int WM_NCHITTEST = 0x84;
        private const int WM_SETCURSOR = 0x0020;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_RBUTTONDOWN = 0x0204;
        private const int WM_MBUTTONDOWN = 0x0207;
        private const int WM_XBUTTONDOWN = 0x020B;
        private const int HTCLIENT = 0x1;
        /// <summary>
        /// Time of day in milliseconds when deactivation last hid the window; notifyIcon_Click
        /// compares against it to ignore the tray click that caused that deactivation.
        /// </summary>
        private double timeOfDeactivation = 0;
        private NotifyIcon notifyIcon;
        private OptionsDialog optionsDialog;
        private GettingStartedDialog gettingStartedDialog;
        private bool stopVideoOnExit = false;
        /// <summary>
        /// Anchor point of the last placement. A value of (0,0) means positionWindow has not run
        /// yet, and OnRenderSizeChanged uses that to decide how to react to a resize.
        /// </summary>
        private System.Drawing.Point lastPositionWindowPoint;
        private EqualizerDialog eqDialog = null;
        /// <summary>
        /// Static so showTrialDialog can run without an instance; OnClosing still closes it.
        /// </summary>
        private static TrialExpiredDialog trialDialog = null;
	    public MainWindow() {
            // On a silent start the window is parked at -1000,-1000, off the visible screens,
            // until it is positioned later.
            if (Global.GlobalFlags.SilentStart)
            {
                Left = -1000;
                Top = -1000;
            }
            timeOfDeactivation = DateTime.Now.TimeOfDay.TotalMilliseconds;
            // The update check is skipped when running isolated, and otherwise starts before the
            // UI is built.
            if (!Global.GlobalFlags.IsIsolated && Properties.Settings.Default.AutoCheckForUpdates)
                Updater.UpdateChecker.Instance.CheckForUpdate(true, this);
            InitializeComponent();
            // Each panel gets its own data context, so its bindings resolve against the device
            // list, audio source, video controller or equalizer singleton.
            deviceList.ItemsSource = DeviceController.Instance.Devices;
            DataContext = DeviceController.Instance;
            masterPanel.DataContext = DeviceController.Instance;
            bottomPanel.DataContext = AudioSource.Instance;
            videoPanel.DataContext = VLCController.Instance;
            streamingModelPanel.DataContext = AudioSource.Instance;
            noDeviceFoundPanel.DataContext = DeviceController.Instance;
            latencyLabel.DataContext = AudioSource.Instance;
            masterConnectDisconnectButton.DataContext = DeviceController.Instance;
            EQDisplay.DataContext = Renrilin.Equalizer.Equalizer.getInstance();
            // The tray icon stays hidden until MainWindow_Loaded sets Visible.
            notifyIcon = new NotifyIcon();
            notifyIcon.Click += notifyIcon_Click;
            notifyIcon.Text = "RenriLin";
            notifyIcon.Icon = getIcon();
            Loaded += MainWindow_Loaded;
            Deactivated += MainWindow_Deactivated;
            Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            Microsoft.Win32.SystemEvents.SessionEnding += SystemEvents_SessionEnding;

            // A focus failure is reported through SignalSender instead of propagating; the Loaded
            // handler repeats this pattern several times.
            try
            {
                Application.Current.MainWindow.Focus();
            }
            catch (Exception exce)
            {
                SignalSender.SendSignal("MWException108" + exce.Message);
            }
        }

        /// <summary>
        /// Settings are saved before devices are disconnected; a failure in either is only traced,
        /// with its inner exception, and does not stop the session from ending.
        /// </summary>
        private void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            AudioSource.Instance.UnregisterAllDevices();
            Trace.WriteLine("Session Ending");
            SignalSender.SendSignalAsync("SessionEnding");

            try
            {
                DeviceController.Instance.SaveAllDeviceSettingsToDisk();
                DeviceController.Instance.DisconnectAll();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Problem in Disconnect " + ex.InnerException);
            }
        }

        /// <summary>
        /// On resume, browsing is refreshed. On suspend, audio is unregistered and devices are
        /// disconnected, but unlike SessionEnding no settings are saved. Other power modes do
        /// nothing.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume)
            {
                Trace.WriteLine("System Resume");
                DeviceController.Instance.refreshBrowsing();
            }
                
            else if (e.Mode == PowerModes.Suspend)
            {
                Trace.WriteLine("System Suspend");
                SignalSender.SendSignalAsync("SystemSuspend");
                AudioSource.Instance.UnregisterAllDevices();
                try
                {
                    DeviceController.Instance.DisconnectAll();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Problem in Disconnect " + ex.InnerException);
                }
            }
        }

        /// <summary>
        /// Picks the tray icon that matches the system small-icon width: 16 and 20 each get their
        /// own file, and any other width, such as 24 at 150% scaling, gets the 24-pixel icon.
        /// </summary>
        System.Drawing.Icon getIcon() {
            Stream iconStream = null;
            if (System.Windows.Forms.SystemInformation.SmallIconSize.Width == 16) {
                iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/Images/ico_16.ico")).Stream;
            }
            else if (System.Windows.Forms.SystemInformation.SmallIconSize.Width == 20) {
                iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/Images/ico_20.ico")).Stream;
            }
            else {
                iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/Images/ico_24.ico")).Stream;
            }

            Trace.WriteLine("System Icon Size is: " + System.Windows.Forms.SystemInformation.SmallIconSize);
            return new System.Drawing.Icon(iconStream);
        }

        /// <summary>
        /// Anchors the window near the primary screen's bottom-right corner, then shows and
        /// activates it.
        /// </summary>
        public void ShowWindowAtDefaultPosition() {
            startupPosition();
            Show();
            Activate();
        }

        /// <summary>
        /// While the window is visible: if positionWindow has never run, Top shifts by the height
        /// change so the bottom edge stays put (growing by 100 units moves Top up 100). Otherwise
        /// the window is placed again against the last anchor, using its new size.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) {
            base.OnRenderSizeChanged(sizeInfo);
            if(IsVisible) {
                if(lastPositionWindowPoint.X == 0 && lastPositionWindowPoint.Y == 0) {
                    double deltaVerticalSize = sizeInfo.NewSize.Height - sizeInfo.PreviousSize.Height;
                    Top -= deltaVerticalSize;
                }
                else {
                    positionWindow(lastPositionWindowPoint);
                }
            }
        }

        /// <summary>
        /// Hiding on every loss of focus gives the flyout behaviour, and the time is recorded for
        /// notifyIcon_Click.
        /// </summary>
        private void MainWindow_Deactivated(object sender, EventArgs e) {
            if(!IsVisible)
                return;
            Hide();
            timeOfDeactivation = DateTime.Now.TimeOfDay.TotalMilliseconds;
        }

        /// <summary>
        /// A click on the tray icon while the window is open first deactivates and hides it;
        /// without this 350 ms guard the same click would reopen it at once. The second condition
        /// lets the click through when the time of day has wrapped past midnight since
        /// deactivation.
        /// </summary>
        private void notifyIcon_Click(object sender, EventArgs e) {
            if ((DateTime.Now.TimeOfDay.TotalMilliseconds - timeOfDeactivation) < 350
                && DateTime.Now.TimeOfDay.TotalMilliseconds > timeOfDeactivation)
                return;

            if(IsVisible) {
                Hide();
            }
            else {
                // Anchors the window to the cursor, which at this moment is over the tray icon.
                positionWindow(System.Windows.Forms.Control.MousePosition);                
                Show();                
                Activate();
            }
        }
        
        /// <summary>
        /// Converts device pixels, as reported by the Windows Forms screen APIs, into WPF
        /// device-independent units; at 150% scaling, 1500 pixels becomes 1000 units.
        /// </summary>
        private Point RealPixelsToWPF(Point p) {
            return PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice.Transform(p);
        }
        
        /// <summary>
        /// The point is stored first so later size changes can reuse it. Placement relies on the
        /// current ActualWidth and ActualHeight.
        /// </summary>
        private void positionWindow(System.Drawing.Point point) {
            lastPositionWindowPoint = point;
            // Index 0 is kept when no screen contains the point, so such a point is placed against
            // the first screen in the list.
            int activeScreenIndex = 0;
            for(int i = 0; i < System.Windows.Forms.Screen.AllScreens.Count(); i++) {
                System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.AllScreens[i];
                var screenBounds = screen.Bounds;
                if(screenBounds.Contains(point)) {
                    activeScreenIndex = i;
                    break;
                }
            }
            // If reading the screen by index throws, the primary screen is used instead.
            System.Windows.Forms.Screen activeScreen = null;
            try {
                activeScreen = System.Windows.Forms.Screen.AllScreens[activeScreenIndex];
            }
            catch {
                Trace.TraceError("Error in Finding Active screen");
                activeScreen = System.Windows.Forms.Screen.PrimaryScreen;
            }
            // get the WPF values for the point and for the working area of the active screen, two different coordinate systems.
            Point wpfPoint = RealPixelsToWPF(new Point(point.X, point.Y));
            Point wpfWorkingAreaRightBottom = RealPixelsToWPF(new Point(activeScreen.WorkingArea.Right, activeScreen.WorkingArea.Bottom));
            Point wpfScreenPosition = RealPixelsToWPF(new Point(activeScreen.Bounds.Location.X, activeScreen.Bounds.Location.Y));
            // The working-area height is converted alone so MaxHeight can be set to 90% of it; a
            // 1040-pixel working area at 100% scaling gives 936.
            double wpfScreenHeight = RealPixelsToWPF(new Point(0, activeScreen.WorkingArea.Height)).Y;
            this.MaxHeight = (int)(wpfScreenHeight * 0.9);
            
            // these values are doubles carrying the pixels where the window will be placed, vaguely starting somewhere near the tray icon.
            double newWindowTop = 0;
            // Example: cursor at (1900,1070) on a screen whose working area ends at 1920, with a
            // 400x600 window. Top becomes 1070-600-20 = 450, and because 1900+200 passes 1920,
            // Left becomes 1920-400 = 1520.
            double newWindowLeft = 0;
            
            // attempt to put the window just above the icon in the tray
            newWindowTop = wpfPoint.Y - ActualHeight - 20;
            
            // check for the window appearing too close to the right side of the screen and place it over as needed.
            if(wpfPoint.X + ActualWidth / 2 > wpfWorkingAreaRightBottom.X)
                newWindowLeft = wpfWorkingAreaRightBottom.X - ActualWidth;
            else {
                newWindowLeft = wpfPoint.X - (ActualWidth / 2);
            }
            
            // if the new top is offscreen, place the window below the point instead
            if(newWindowTop < wpfScreenPosition.Y) {                
                // Below the point, 20 units away. If that would pass the working area's bottom too,
                // Top falls back to 50 below the screen's top.
                newWindowTop = wpfPoint.Y + 20;
                // Example with a taskbar at the top: a cursor at Y 30 gives 30+20 = 50, and 50+600
                // fits under a working-area bottom of 1040, so Top stays 50.
                if(newWindowTop + ActualHeight > wpfWorkingAreaRightBottom.Y)
                    newWindowTop = wpfScreenPosition.Y + 50;        // no room below either, fall back to a fixed offset from the screen's top
            }
            // check for the window appearing on a separate monitor to the left.
            if(newWindowLeft < wpfScreenPosition.X) {
                        // Keeps the window 5 units inside the screen's left edge when centring on
                        // the point would push it onto a monitor further left.
                        newWindowLeft = wpfScreenPosition.X + 5;
            }
            // apply!
            Left = newWindowLeft;
            Top = newWindowTop;
        }

        /// <summary>
        /// Browsing is refreshed first, and a failure is only reported; the window is then made
        /// resizable and fully opaque.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e) {
            try
            {
                DeviceController.Instance.refreshBrowsing();
            }
            catch (Exception exce)
            {
                SignalSender.SendSignal("MWException430" + exce.Message);
            }

            ResizeMode = System.Windows.ResizeMode.CanResize;
            Opacity = 1;
            try
            {
                Application.Current.MainWindow.Focus();
            }
            catch (Exception exce)
            {
                SignalSender.SendSignal("MWException319" + exce.Message);
            }


            notifyIcon.Visible = true;
            
            // On a silent start the startup placement is skipped. Show still runs, which creates
            // the native window, and the window is then hidden at once until a tray click places
            // it.
            if (!Global.GlobalFlags.SilentStart)
            {
                startupPosition();
            }
            
            Show();
            if (Global.GlobalFlags.SilentStart)
            {
                Visibility = Visibility.Hidden;
            }
                
            try
            {
                Application.Current.MainWindow.Focus();
            }
            catch (Exception exce)
            {
                SignalSender.SendSignal("MWException330" + exce.Message);
            }

            // A failure while closing the splash screen is treated as fatal: it is reported,
            // shown, traced and flushed, and after a 3-second pause the process exits with code 8.
            try {
                if (EntryPoint.SplashScreen != null)
                    EntryPoint.SplashScreen.Close(TimeSpan.FromMilliseconds(0));

            }
            catch(Exception exception) {
                SignalSender.SendSignal("CRASH_MW339_" + exception.Message + "\n\n" + exception.StackTrace);
                MessageBox.Show("Whoops! A critical error occurred in RenriLin. Please contact RenriLin support with the following information:\n\n " + exception.Message + exception.StackTrace, "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Trace.TraceError(exception.ToString());
                Trace.Flush();
                Thread.Sleep(3000);
                Environment.Exit(8);
            }
            try
            {
                Application.Current.MainWindow.Focus();
            }
            catch (Exception exce)
            {
                SignalSender.SendSignal("MWException357" + exce.Message);
            }
            try
            {
                Application.Current.MainWindow.Activate();
            }
            catch (Exception exce)
            {
                SignalSender.SendSignal("MWException365" + exce.Message);
            }
        }

        /// <summary>
        /// Three cases: if no dialog exists, one is created; if one is open, it is brought forward;
        /// if one was closed earlier, a fresh dialog is built, because a closed WPF Window cannot
        /// be shown again, and errors from closing the old one are swallowed.
        /// </summary>
        public void ShowEqualizer() {
            if(eqDialog == null) {
                eqDialog = new EqualizerDialog();
                eqDialog.Show();
                eqDialog.Activate();
                eqDialog.Focus();
                return;
            }
            if(eqDialog.IsVisible) {
                eqDialog.Activate();
                eqDialog.Focus();
                return;
            }
            try {
                eqDialog.Close();
            }
            catch {
            }
            eqDialog = new EqualizerDialog();
            eqDialog.Show();
            eqDialog.Activate();
            eqDialog.Focus();
        }
        
        /// <summary>
        /// Anchors 10 pixels in from the bottom-right of the primary working area, as if the tray
        /// had been clicked there; a 1920x1040 working area gives (1910,1030).
        /// </summary>
        public void startupPosition() {
            positionWindow(new System.Drawing.Point(System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Right - 10,
                                    System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Bottom - 10));
        }

        /// <summary>
        /// Sets the global Closing flag first. If the video controller is busy, the user's answer
        /// decides whether OnClosing stops it. The signal and StartTimeBomb(10) both run before
        /// Close.
        /// </summary>
        private void closeTextBoxPressed(object sender, MouseButtonEventArgs e)
        {
            Global.GlobalFlags.Closing = true;
            if (VLCController.Instance.IsBusy)
            {
                if (MessageBox.Show("VLC video player is running. Exit VLC?", "RenriLin", MessageBoxButton.YesNo) ==
                    MessageBoxResult.Yes)
                    stopVideoOnExit = true;
            }
            SignalSender.SendSignalAsync("Close");
            GeneralUtils.StartTimeBomb(10);
            Close();
        }

        /// <summary>
        /// Follows the same create, activate or replace pattern as ShowEqualizer, passing this
        /// window to the dialog.
        /// </summary>
        private void OptionsButtonPressed(object sender, MouseButtonEventArgs e) {
            if(optionsDialog == null) {
                optionsDialog = new OptionsDialog(this);
                optionsDialog.Show();
                return;
            }
            if(optionsDialog.IsVisible) {
                optionsDialog.Activate();
                optionsDialog.Focus();
                return;
            }
            try {
                optionsDialog.Close();
            }
            catch {
            }
            optionsDialog = new OptionsDialog(this);
            optionsDialog.Show();
        }

        /// <summary>
        /// Teardown order: unregister audio, close any visible dialogs, dispose the tray icon and
        /// hide, dispose the updater and optionally stop video, save settings and then disconnect,
        /// restore speakers, and flush the trace. Each step's failure is swallowed or reported so
        /// the later steps still run.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e) {
            try {
                if(AudioSource.IsInstanceAlive()) {
                    AudioSource.Instance.UnregisterAllDevices();
                }
            }
            catch(Exception exce) {
                SignalSender.SendSignal("MainWinClosing2_" + exce.Message);
            }
            if(optionsDialog != null) {
                try {
                    if(optionsDialog.IsVisible) {
                        optionsDialog.Close();
                    }
                }
                catch(Exception) { }
            }
            if(eqDialog != null) {
                try {
                    if(eqDialog.IsVisible) {
                        eqDialog.Close();
                    }
                }
                catch(Exception) { }
            }
            if (trialDialog != null)
            {
                try { if (trialDialog.IsVisible) { trialDialog.Close(); } }
                catch (Exception) { }
            }
            if (gettingStartedDialog != null) { if (gettingStartedDialog.IsVisible) { gettingStartedDialog.Close(); } }
            if(notifyIcon != null) {
                try {
                    notifyIcon.Dispose();
                }
                catch(Exception) { }
            }
            Hide();
            try {
                Updater.UpdateChecker.Dispose();
                if(stopVideoOnExit) {
                    VLCController.Instance.StopVLC();
                }
            } catch (NullReferenceException) { }
            try
            {
                DeviceController.Instance.SaveAllDeviceSettingsToDisk();
                DeviceController.Instance.DisconnectAll();
            }
            catch (Exception ex)
            {
                SignalSender.SendSignal("MainWinClosing_"+ex.Message);
            }
            // The speakers are unmuted only when AutoMute is on, the audio source still exists,
            // and capture was loopback on the default output endpoint.
            if (Renrilin.Properties.Settings.Default.AutoMute && AudioSource.IsInstanceAlive() && AudioSource.Instance.CaptureMode == CaptureModeEnum.WASAPI_LOOPBACK_ON_DEFAULT_OUT_EP)
            {
                Util.AudioHelper.UnMuteSpeakers();
            }
            try {
                Trace.Flush();
            }
            catch { }
            // e.Cancel is never set here, so the close always proceeds.
            base.OnClosing(e);

            SignalSender.SendSignal("MainWinClosed");
        }

        /// <summary>
        /// Any visible trial dialog is closed before a new one is shown, so calls through this
        /// method leave only one on screen.
        /// </summary>
        public static void showTrialDialog()
        {
            if (trialDialog != null)
            {
                try { if (trialDialog.IsVisible) { trialDialog.Close(); } }
                catch (Exception) { }
            }
            trialDialog = new TrialExpiredDialog();
            trialDialog.Show();
        }

        /// <summary>
        /// The hook is added here because the native window handle first exists at this point.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            var source = PresentationSource.FromVisual(this) as HwndSource;
            source.AddHook(WndProc);
        }
        /// <summary>
        /// For WM_SETCURSOR, the high word of lParam is the mouse message that triggered it, so a
        /// button press outside the client area is marked handled and focuses the window. For
        /// WM_NCHITTEST outside the client area, returning zero as handled reports HTNOWHERE, so
        /// borders and caption do not respond. All other messages pass through unhandled.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam,
                               IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_SETCURSOR:
                    // For WM_SETCURSOR the low word of lParam is already the hit-test code.
                    if (((int)lParam & 0xFFFF) != HTCLIENT)
                    {
                        int hit = (int)lParam >> 16;
                        if ((hit == WM_LBUTTONDOWN) || hit == WM_RBUTTONDOWN || (hit == WM_MBUTTONDOWN) || (hit == WM_XBUTTONDOWN))
                        {
                            handled = true;
                            this.Focus();
                        }
                    }
                    break;
                case WM_NCHITTEST:
                    if (!IsOverClientArea(hwnd, wParam, lParam))
                    {
                        handled = true;
                    }
                    break;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Calls the default procedure directly, so the hook's own handling does not affect the
        /// answer; it returns true only for HTCLIENT.
        /// </summary>
        private bool IsOverClientArea(IntPtr hwnd, IntPtr wParam, IntPtr LParam)
        {
            IntPtr result = DefWindowProc(hwnd, WM_NCHITTEST, wParam, LParam);

            if (result.ToInt32() == HTCLIENT)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Delegates to ShowEqualizer, which reuses or rebuilds the dialog.
        /// </summary>
        private void EQ_Button_Click(object sender, RoutedEventArgs e)
        {
            ShowEqualizer();
        }

        /// <summary>
        /// The existing dialog is reused only while it is visible; otherwise a new one is created,
        /// because a closed window cannot be shown again.
        /// </summary>
        private void GettingStartedLinkClicked(object sender, RoutedEventArgs e)
        {
            if (gettingStartedDialog == null || !gettingStartedDialog.IsVisible)
                gettingStartedDialog = new GettingStartedDialog();
            gettingStartedDialog.Show();
            gettingStartedDialog.Activate();
        }

        #pragma warning restore 1591
    }
}
