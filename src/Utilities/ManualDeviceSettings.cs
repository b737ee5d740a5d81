using System;
using System.Collections.Generic;
using Renrilin.Global;

namespace Renrilin.Utilities
{
    /// <summary>
    /// A custom receiver as the user typed it in.
    /// </summary>
    class ManualDeviceSettings
    {
        public string FullName;
        public string IPAddress;
        public ushort Port;
        public bool Encryption;
        public bool DigestAuth;
        public uint UniqueID;
        public bool IsAppleTV4OrAbove;
    }

    /// <summary>
    /// The custom receivers, kept in their own file. While the program runs isolated, nothing is
    /// written and the list saved last in this run is read back instead.
    /// </summary>
    static class ManualDeviceSettingsManager
    {
        public const string FileName = "ManualDevices.json";

        static List<ManualDeviceSettings> isolatedList;

        /// <summary>
        /// The lowest number from 1 up that no entry of the list has as its UniqueID.
        /// </summary>
        public static uint GenerateUniquePostfix(List<ManualDeviceSettings> list)
        {
            uint postfix = 1;
            while (list.Exists(item => item.UniqueID == postfix))
            {
                postfix++;
            }
            return postfix;
        }

        public static void SaveSettings(List<ManualDeviceSettings> list)
        {
            if (GlobalFlags.IsIsolated)
            {
                isolatedList = new List<ManualDeviceSettings>(list);
            }
            SettingsFile.Write(FileName, list);
        }

        /// <summary>
        /// A fresh list, never null.
        /// </summary>
        public static List<ManualDeviceSettings> GetSavedSettings()
        {
            if (GlobalFlags.IsIsolated && isolatedList != null)
            {
                return new List<ManualDeviceSettings>(isolatedList);
            }
            return SettingsFile.Read<ManualDeviceSettings>(FileName);
        }
    }
}
