using System;
using System.Collections.Generic;

namespace Renrilin.Utilities
{
    /// <summary>
    /// A custom receiver as the user typed it in. (Shell: the receivers work fills it in.)
    /// </summary>
    class ManualDeviceSettings
    {
        public string FullName;
        public string IPAddress;
        public ushort Port;
        public bool Encryption;
        public bool IsOpenSource;
        public uint UniqueID;
        public bool IsAppleTV4OrAbove;
    }

    static class ManualDeviceSettingsManager
    {
        public static uint GenerateUniquePostfix(List<ManualDeviceSettings> list) { throw new NotImplementedException(); }
        public static void SaveSettings(List<ManualDeviceSettings> list) { }
        public static List<ManualDeviceSettings> GetSavedSettings() { return null; }
    }
}
