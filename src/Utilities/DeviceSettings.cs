using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Renrilin.Global;

namespace Renrilin.Utilities
{
    /// <summary>
    /// What is kept of one receiver between runs.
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

    /// <summary>
    /// The receivers' settings by FullName: Init reads them from their file, SaveSettings keeps
    /// one in memory, Flush writes them all back.
    /// </summary>
    static class DeviceSettingsManager
    {
        public const string FileName = "DeviceSettings.json";

        static object sync = new object();
        static Dictionary<string, DeviceSettings> settings = new Dictionary<string, DeviceSettings>();

        public static void Init()
        {
            lock (sync)
            {
                settings = new Dictionary<string, DeviceSettings>();
                foreach (DeviceSettings item in SettingsFile.Read<DeviceSettings>(FileName))
                {
                    settings[item.FullName] = item;
                }
            }
        }

        public static void SaveSettings(DeviceSettings deviceSettings)
        {
            lock (sync)
            {
                settings[deviceSettings.FullName] = deviceSettings;
            }
        }

        public static void Flush()
        {
            lock (sync)
            {
                SettingsFile.Write(FileName, new List<DeviceSettings>(settings.Values));
            }
        }

        /// <summary>
        /// The settings kept for the receiver, or null when there are none.
        /// </summary>
        public static DeviceSettings GetSettings(string fullName)
        {
            DeviceSettings found;
            lock (sync)
            {
                return fullName != null && settings.TryGetValue(fullName, out found) ? found : null;
            }
        }
    }

    /// <summary>
    /// A list kept as JSON in a file of the user's application-data folder (RenriLin\name).
    /// Nothing is written while the program runs isolated.
    /// </summary>
    static class SettingsFile
    {
        public static string PathOf(string name)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenriLin", name);
        }

        /// <summary>
        /// The list in the file; empty when there is no file or it cannot be read.
        /// </summary>
        public static List<T> Read<T>(string name)
        {
            string path = PathOf(name);
            try
            {
                if (File.Exists(path))
                {
                    return new JavaScriptSerializer().Deserialize<List<T>>(File.ReadAllText(path)) ?? new List<T>();
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Unable to read " + name + ": " + e.Message);
                SignalSender.SendSignal("ErrSettingsRead_" + name + e.Message);
            }
            return new List<T>();
        }

        public static void Write<T>(string name, List<T> list)
        {
            if (GlobalFlags.IsIsolated) return;
            string path = PathOf(name);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(list));
            }
            catch (Exception e)
            {
                Trace.TraceError("Unable to write " + name + ": " + e.Message);
                SignalSender.SendSignal("ErrSettingsWrite_" + name + e.Message);
            }
        }
    }
}
