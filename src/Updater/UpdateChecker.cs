/*
 * Runs an update check on a background thread: it requests an XML file whose URL carries the
 * running version as a query string, reads its Version, DownloadURL and ReleaseNotes elements, and
 * compares the remote version with the local one. A newer version opens a modal notification
 * dialog on that same thread. The user can postpone, skip the version (stored in settings), or
 * update, which opens the download link and closes the main window. A manual check shows message
 * boxes for errors and for "already latest"; an automatic check only traces them. The singleton,
 * the `autoCheck` flag and the current dialog are shared between the calling thread, the checker
 * thread and the static `Dispose`.
 */
using System;
using System.Diagnostics;
using System.Net;
using WebRequest = System.Net.WebRequest;
using System.Threading;
using System.Windows;
using System.Xml;
using Renrilin.Properties;
using Renrilin.Global;
using Renrilin.Utilities;

namespace Renrilin.Updater
{
    class UpdateChecker
    {
        /// <summary>
        /// Created lazily by `Instance` under `syncRoot`; all callers share this one object.
        /// </summary>
        private static UpdateChecker instance;
        /// <summary>
        /// At most one check runs at a time; a new thread is created only when there is none or the
        /// last one has finished.
        /// </summary>
        private Thread updateCheckerThread;
        /// <summary>
        /// Read by the checker thread before each message box, so a manual request that arrives
        /// mid-check can still turn later messages on.
        /// </summary>
        private bool autoCheck;
        /// <summary>
        /// The three parsed values are set back to null before each parse, and all three must be
        /// found or the check stops with error 3.
        /// </summary>
        private string version;
        private string downloadURL;
        private string releaseNotes;
        /// <summary>
        /// The window that gets closed on the dispatcher after the user chooses to update.
        /// </summary>
        private MainWindow mainWindow;
        private const string UpdateCheckURL = "https://updates.example/latestVersion.xml";
        /// <summary>
        /// Holds the dialog only while it may be open, so the static `Dispose` on another thread
        /// can find it and close it.
        /// </summary>
        private UpdateNotificationDialog dialog;

        private UpdateChecker()
        {
        }

        /// <summary>
        /// `auto` marks a silent background check. The window reference is overwritten on every
        /// call, even when a check is already running.
        /// </summary>
        public void CheckForUpdate(bool auto, MainWindow a_mainWindow)
        {
            lock (syncRoot)
            {
                mainWindow = a_mainWindow;
                // A call that arrives while a check is running does not start a second thread; it
                // can only clear the auto flag below.
                if (updateCheckerThread == null || !updateCheckerThread.IsAlive)
                {
                    updateCheckerThread = new Thread(updateCheckerThreadEntry);
                    updateCheckerThread.Name = "Update Checker Thread";
                    updateCheckerThread.IsBackground = true;
                    // The notification dialog is a WPF window created and shown on this thread,
                    // and WPF requires an STA thread for that.
                    updateCheckerThread.SetApartmentState(ApartmentState.STA);
                    // Set before `Start`, so the new thread sees the right mode from its first
                    // message.
                    autoCheck = auto;
                    updateCheckerThread.Start();
                }
                if (auto == false)
                {
                    //Turn Off Auto Flag if Manual Check is requested while the auto check thread is in progress
                    autoCheck = false;
                }
            }
        }

        private void updateCheckerThreadEntry()
        {
            // The local version is sent with the request and is also the baseline for the
            // comparison below.
            System.Version currentVersion = Renrilin.Utilities.EnvironmentCheck.RenrilinVersion();
            WebRequest request = null;
            try
            {
                request = WebRequest.Create(new Uri(UpdateCheckURL + "?" + currentVersion.ToString()));
                // The timeout is 10000 ms, so an unreachable server fails the check after 10
                // seconds instead of blocking the thread.
                request.Timeout = 10000;
            }
            catch (System.IO.FileNotFoundException e)
            {
                Trace.WriteLine("Update Checker - FileNotFoundException");
                if (!autoCheck) MessageBox.Show("No Update Found", "Renrilin");
                return;
            }
            catch (System.IO.DirectoryNotFoundException e)
            {
                Trace.WriteLine("Update Checker - DirectoryNotFoundException");
                if (!autoCheck) MessageBox.Show("No Update Found", "Renrilin");
                return;
            }
            catch (WebException e)
            {
                Trace.WriteLine("Update Checker - WebException");
                if (!autoCheck) MessageBox.Show("Update Server not Found", "Renrilin");
                return;
            }
            catch (InvalidOperationException e)
            {
                Trace.WriteLine("Update Checker - InvalidOperationException");
                if (!autoCheck) MessageBox.Show("Error while checking update - 4", "Renrilin");
                return;
            }
            catch (UriFormatException e)
            {
                Trace.WriteLine("Update Checker - UriFormatException");
                if (!autoCheck) MessageBox.Show("Error while checking update - 2", "Renrilin");
                return;
            }

            // Cleared so a check whose response lacks an element cannot reuse a value from an
            // earlier run.
            releaseNotes = null;
            downloadURL = null;
            version = null;

            try
            {
                using (System.Net.WebResponse response = request.GetResponse())
                using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                {
                    // ReadInnerXml leaves the reader on the node after the element, which may be the
                    // next element itself: only the other nodes take a Read to move on.
                    reader.Read();
                    // Matches elements by name at any depth, so when a name repeats, the last
                    // occurrence wins.
                    while (!reader.EOF)
                    {
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "Version")
                        {
                            version = reader.ReadInnerXml();
                        }
                        else if (reader.NodeType == XmlNodeType.Element && reader.Name == "DownloadURL")
                        {
                            downloadURL = reader.ReadInnerXml();
                        }
                        else if (reader.NodeType == XmlNodeType.Element && reader.Name == "ReleaseNotes")
                        {
                            releaseNotes = reader.ReadInnerXml();
                        }
                        else
                        {
                            reader.Read();
                        }
                    }
                }
            }
            catch (System.IO.FileNotFoundException e)
            {
                Trace.WriteLine("Update Checker - FileNotFoundException");
                if (!autoCheck) MessageBox.Show("No Update Found", "Renrilin");
                return;
            }
            catch (System.IO.DirectoryNotFoundException e)
            {
                Trace.WriteLine("Update Checker - DirectoryNotFoundException");
                if (!autoCheck) MessageBox.Show("No Update Found", "Renrilin");
                return;
            }
            catch (WebException e)
            {
                Trace.WriteLine("Update Checker - WebException");
                if (!autoCheck) MessageBox.Show("No Update Found", "Renrilin");
                return;
            }
            catch (InvalidOperationException e)
            {
                Trace.WriteLine("Update Checker - InvalidOperationException");
                if (!autoCheck) MessageBox.Show("Error while checking update - 4", "Renrilin");
                return;
            }
            catch (UriFormatException e)
            {
                Trace.WriteLine("Update Checker - UriFormatException");
                if (!autoCheck) MessageBox.Show("Error while checking update - 2", "Renrilin");
                return;
            }
            catch (System.Exception e)
            {
                Trace.WriteLine("Update Checker - Unknown Exception:" + e);
                if (!autoCheck) MessageBox.Show("Error while checking for update.", "Renrilin");
                return;
            }


            // Any one missing element counts as a malformed response, even when the version itself
            // was read.
            if (releaseNotes == null || downloadURL == null || version == null)
            {
                if (!autoCheck) MessageBox.Show("Error while checking update - 3", "Renrilin");
                Trace.TraceError("Error while Parsing response in Update Checker");
                return;
            }


            System.Version newVersion = null;
            try
            {
                newVersion = new System.Version(version);
            }
            catch (Exception e)
            {
                if (!autoCheck) MessageBox.Show("Error while checking update - Version Info invalid", "RenriLin");
                Trace.TraceError("Error while checking update - Version Info invalid: " + e);
                return;
            }
            Trace.WriteLine("New Version is available: " + version);

            if (newVersion.CompareTo(currentVersion) == 0)
            {
                if (!autoCheck) MessageBox.Show("You are running the latest version of RenriLin.", "RenriLin");
                Trace.WriteLine("Current Version is the latest");
                return;
            }
            else if (newVersion.CompareTo(currentVersion) >= 0)
            {
                // Skipping a version silences only automatic checks; a manual check still shows
                // the dialog for it.
                if (autoCheck && new System.Version(Renrilin.Properties.Settings.Default.IgnoredVersion).CompareTo(newVersion) == 0)
                {
                    return;
                }
                // Prevents a dialog from opening while the application is already shutting down.
                if (GlobalFlags.Closing) return;
                dialog = new UpdateNotificationDialog(version, Renrilin.Utilities.EnvironmentCheck.RenrilinVersion().ToString(), releaseNotes);
                // Blocks the checker thread until the user answers or closes the dialog.
                dialog.ShowDialog();
                if (dialog.userResponse == UserResponseToUpdateNotification.RemindMeLater)
                {
                    dialog = null;
                    return;
                }
                else if (dialog.userResponse == UserResponseToUpdateNotification.SkipThisVersion)
                {
                    Renrilin.Properties.Settings.Default.IgnoredVersion = newVersion.ToString();
                    GeneralUtils.SaveSettings();
                    dialog = null;
                    return;
                }
                else if (dialog.userResponse == UserResponseToUpdateNotification.Update)
                {
                    Uri downloadUri;
                    // The link from the response is opened only when it is an absolute http or
                    // https URI; otherwise the app still closes.
                    if (Uri.TryCreate(downloadURL, UriKind.Absolute, out downloadUri)
                        && (downloadUri.Scheme == Uri.UriSchemeHttp || downloadUri.Scheme == Uri.UriSchemeHttps))
                    {
                        Process.Start(downloadUri.AbsoluteUri);
                    }
                    // Raised before closing, so other code checking the flag sees the shutdown as
                    // intended.
                    GlobalFlags.Closing = true;
                    // Invoke blocks until the main window's UI thread has run the close.
                    mainWindow.Dispatcher.Invoke(new Action(() =>
                                    {
                                        mainWindow.Close();
                                    }));
                    dialog = null;
                    return;
                }
                //do nothing. user acted by closing the window
                dialog = null;
            }
            else if (newVersion.CompareTo(currentVersion) < 0)
            {
                //local version greater then web version. shouldn't happen
                if (!autoCheck) MessageBox.Show("You are running the latest version of RenriLin", "RenriLin");
                Trace.TraceWarning("Version greater!");
                dialog = null;
            }
            dialog = null;
        }

        private static object syncRoot = new Object();

        /// <summary>
        /// Double-checked locking: the outer test avoids taking the lock once the instance exists,
        /// and the inner test stops two threads from both creating one.
        /// </summary>
        public static UpdateChecker Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new UpdateChecker();
                        }
                    }
                }
                return instance;
            }

        }
        /// <summary>
        /// The dialog belongs to the checker thread, so it is closed through its own dispatcher;
        /// any exception during shutdown is swallowed.
        /// </summary>
        public static void Dispose()
        {
            // Tell updater window to close itself
            if (instance != null && instance.dialog != null)
            {
                try
                {
                    if (instance.dialog.IsVisible)
                    {
                        instance.dialog.Dispatcher.Invoke((Action)(() => instance.dialog.Close()));
                    }
                }
                catch { }
            }

        }
    }
}
