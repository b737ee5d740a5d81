using System;

namespace Renrilin
{
    /// <summary>(Shell: the licence and video work fills it in.)</summary>
    static class LicenseChecker
    {
        public static Action trialExpired;
        public static void startTimer() { }
        public static void stopTimer() { }
        public static bool IsUnlocked() { return false; }
        public static bool ActivateLicense(string keyId, string key) { return false; }
    }
}
