using System;
using System.Collections.Generic;

namespace Renrilin.Utilities
{
    /// <summary>
    /// What is kept of one receiver between runs. (Shell: the receivers work fills it in.)
    /// </summary>
    class DeviceSettings
    {
        public string FullName;
        public string Name;
        public int Volume;
        public bool AutoConnect;
        public int DSPDelay;
        public bool IsHidden;
        public string DeviceVerificationKey;
        public string Password;
    }

    static class DeviceSettingsManager
    {
        public static void Init() { }
        public static void SaveSettings(DeviceSettings settings) { }
        public static void Flush() { }
        public static DeviceSettings GetSettings(string fullName) { return null; }
    }
}
