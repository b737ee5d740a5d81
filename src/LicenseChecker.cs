using System;
using System.Diagnostics;
using System.Threading;

namespace Renrilin
{
    /// <summary>
    /// The trial: while a receiver that is not open source streams, a timer runs for the trial
    /// time of one streaming session. When it ends, trialExpired (set by DeviceController)
    /// disconnects those receivers and shows the trial dialog.
    /// </summary>
    static class LicenseChecker
    {
        public static Action trialExpired;

        /// <summary>How long one streaming session may last in the trial.</summary>
        const int TrialMilliseconds = 10 * 60 * 1000;

        static Timer trialTimer;
        static object timerLock = new object();

        /// <summary>
        /// Called when a receiver starts streaming. Open-source receivers are not limited. A
        /// session that is already timed keeps its time.
        /// </summary>
        public static void startTimer(AirplayDevice device)
        {
            startTimer(device, TrialMilliseconds);
        }

        internal static void startTimer(AirplayDevice device, int trialMilliseconds)
        {
            if (device.IsOpenSource() || IsUnlocked())
                return;
            lock (timerLock)
            {
                if (trialTimer != null)
                    return;
                // This constructor passes the timer itself as the state, so a callback of a
                // stopped timer can tell that it is no longer the current one.
                trialTimer = new Timer(timerElapsed);
                trialTimer.Change(trialMilliseconds, Timeout.Infinite);
            }
            Trace.WriteLine("LicenseChecker: trial timer started for " + device.FullName);
        }

        public static void stopTimer()
        {
            lock (timerLock)
            {
                if (trialTimer == null)
                    return;
                trialTimer.Dispose();
                trialTimer = null;
            }
            Trace.WriteLine("LicenseChecker: trial timer stopped");
        }

        static void timerElapsed(object timer)
        {
            lock (timerLock)
            {
                if (timer != trialTimer)
                    return;
                trialTimer.Dispose();
                trialTimer = null;
            }
            Trace.WriteLine("LicenseChecker: trial time is over");
            Action expired = trialExpired;
            if (expired != null)
                expired();
        }

        /// <summary>
        /// No licence can be activated (see ActivateLicense), so the program is never unlocked.
        /// </summary>
        public static bool IsUnlocked() { return false; }

        /// <summary>
        /// The program names no licence server and no key format, so no key can be checked:
        /// every key is refused.
        /// </summary>
        public static bool ActivateLicense(string keyId, string key)
        {
            Trace.WriteLine("LicenseChecker: licence " + keyId + " refused: no licence server is known");
            return false;
        }
    }
}
