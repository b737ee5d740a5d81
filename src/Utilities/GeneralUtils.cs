/*
 * Static helpers: a timer that signals and ends the process after a delay, a TCP port probe that
 * checks active connections and listeners, random selection of a free port in a range, and saving
 * or resetting the application settings.
 */
using System;
using System.Threading;
using System.Configuration;
using System.Net.NetworkInformation;
using Renrilin.Properties;
using Renrilin.Global;

namespace Renrilin.Utilities
{
    class GeneralUtils
    {
        /*
         * Time Bomb
         */
        private static Timer timeBombTimer;

        /// <summary>
        /// Replaces any earlier timer reference. After `seconds` seconds the callback sends a
        /// signal and exits; the repeat period only matters if the exit does not happen.
        /// </summary>
        public static void StartTimeBomb(int seconds)
        {
            timeBombTimer = new Timer(shutdown, null, 1000 * seconds, 1000 * seconds);

        }
        public static void StopTimeBomb()
        {
            try
            {
                // -1 for both arguments disables the timer. If `StartTimeBomb` was never called,
                // the null reference throws and the catch absorbs it.
                timeBombTimer.Change(-1, -1);
            }
            catch { }
        }
        private static void shutdown(Object state)
        {
            SignalSender.SendSignal("ErrorTimeBomb");
            // Waits two seconds after sending the signal before ending the process with exit code
            // 1.
            System.Threading.Thread.Sleep(2000);
            System.Environment.Exit(1);
        }

        public static bool IsTCPPortAvailable(int port)
        {
            // A port counts as taken when any active connection uses it locally, or any listener
            // is bound to it.
            bool isAvailable = true;

            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] tcpConnInfoArray = ipGlobalProperties.GetActiveTcpConnections();

            foreach (TcpConnectionInformation tcpi in tcpConnInfoArray)
            {
                if (tcpi.LocalEndPoint.Port == port)
                {
                    isAvailable = false;
                    break;
                }
            }
            // Listening sockets are not among the connections on Windows.
            foreach (System.Net.IPEndPoint listener in ipGlobalProperties.GetActiveTcpListeners())
            {
                if (listener.Port == port)
                {
                    isAvailable = false;
                }
            }
            return (isAvailable);
        }

        /// <summary>
        /// `Random.Next` excludes the upper bound: for 5000 to 5010, ports 5000 through 5009 are
        /// tried. It gives up with -1 after 100 random attempts, which may repeat a port.
        /// </summary>
        public static int AvailableTCPPort(int minPort, int maxPort)
        {
            Random randomPort = new Random();
            int testPort;

            for (int i = 0; i < 100; i++)
            {
                testPort = randomPort.Next(minPort, maxPort);
                if (GeneralUtils.IsTCPPortAvailable(testPort))
                {
                    return testPort;
                }
            }
            return -1;
        }

        public static void SaveSettings()
        {
            // In isolated mode, changed settings stay in memory and are not written.
            if (GlobalFlags.IsIsolated) return;
            Renrilin.Properties.Settings.Default.Save();
        }

        public static void ResetSettings()
        {
            // Resets every setting to its declared default, converted to the property's type.
            // Nothing is saved here; the caller must call `SaveSettings` for the reset to persist.
            foreach (SettingsProperty settingsProperty in Renrilin.Properties.Settings.Default.Properties)
            {
                Renrilin.Properties.Settings.Default[settingsProperty.Name] = Convert.ChangeType(settingsProperty.DefaultValue, settingsProperty.PropertyType);
            }
        }
    }
}
