using System;
using System.Windows;
using Renrilin.Global;
using Renrilin.HTTPRemoteControl;

namespace Renrilin
{
    /// <summary>
    /// The start of RenriLin. Switches: /SilentStart (start hidden in the tray), /IsIsolated
    /// (save no settings), /StopRemoteZeroConf (do not announce the remote-control server).
    /// </summary>
    static class EntryPoint
    {
        /// <summary>
        /// Shown while the program starts; MainWindow closes it once loaded.
        /// </summary>
        public static SplashScreen SplashScreen;

        [STAThread]
        public static void Main(string[] args)
        {
            foreach (string arg in args)
            {
                string name = arg.TrimStart('/', '-').ToUpperInvariant();
                if (name == "SILENTSTART") GlobalFlags.SilentStart = true;
                else if (name == "ISISOLATED") GlobalFlags.IsIsolated = true;
                else if (name == "STOPREMOTEZEROCONF") GlobalFlags.StopRemoteZeroConf = true;
            }
            if (!GlobalFlags.SilentStart)
            {
                SplashScreen = new SplashScreen("Images/splash.png");
                SplashScreen.Show(false);
            }

            Application app = new Application();
            DeviceController.CreateInstance();
            AudioSource.CreateInstance();
            HTTPRemote.CreateInstance();
            MainWindow mainWindow = new MainWindow();
            app.Run(mainWindow);

            DeviceController.Dispose();
            HTTPRemote.Dispose();
        }
    }
}
