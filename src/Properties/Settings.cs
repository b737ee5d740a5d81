/*
 * Keeps RenriLin's user-scoped settings through ApplicationSettingsBase. Each property reads and
 * writes the indexer under its own name, and the attribute default is used while no saved value
 * exists. Default is one synchronized instance shared by every caller, so all threads and bindings
 * see the same values.
 */
using System.Configuration;

namespace Renrilin.Properties
{
    /// <summary>
    /// The user-scoped settings of RenriLin, saved through GeneralUtils.SaveSettings.
    /// </summary>
    sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so concurrent reads and writes through the indexer are
        /// serialized.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The indexer returns object, so each cast must match the property type and each default
        /// string must parse to that type, for example "True" to bool.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool AutoCheckForUpdates { get { return (bool)this["AutoCheckForUpdates"]; } set { this["AutoCheckForUpdates"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool AutoConnect { get { return (bool)this["AutoConnect"]; } set { this["AutoConnect"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool AutoMute { get { return (bool)this["AutoMute"]; } set { this["AutoMute"] = value; } }

        /// <summary>
        /// Defaults to true, while both port settings below default to 0.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool AutoPortSelection { get { return (bool)this["AutoPortSelection"]; } set { this["AutoPortSelection"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool BigUI { get { return (bool)this["BigUI"]; } set { this["BigUI"] = value; } }

        /// <summary>
        /// The clip-protection factor defaults to 0, and the three gain factors below default to
        /// 50.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int EQClipProtectionFactor { get { return (int)this["EQClipProtectionFactor"]; } set { this["EQClipProtectionFactor"] = value; } }

        [UserScopedSetting, DefaultSettingValue("50")]
        public int EQHiGainFactor { get { return (int)this["EQHiGainFactor"]; } set { this["EQHiGainFactor"] = value; } }

        [UserScopedSetting, DefaultSettingValue("50")]
        public int EQMedGainFactor { get { return (int)this["EQMedGainFactor"]; } set { this["EQMedGainFactor"] = value; } }

        [UserScopedSetting, DefaultSettingValue("50")]
        public int EQLoGainFactor { get { return (int)this["EQLoGainFactor"]; } set { this["EQLoGainFactor"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool EqualizerEnabled { get { return (bool)this["EqualizerEnabled"]; } set { this["EqualizerEnabled"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string FeedbackIgnoreVersion { get { return (string)this["FeedbackIgnoreVersion"]; } set { this["FeedbackIgnoreVersion"] = value; } }

        [UserScopedSetting, DefaultSettingValue("0.0.0.0")]
        public string IgnoredVersion { get { return (string)this["IgnoredVersion"]; } set { this["IgnoredVersion"] = value; } }

        [UserScopedSetting, DefaultSettingValue("100")]
        public int MasterVolume { get { return (int)this["MasterVolume"]; } set { this["MasterVolume"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string RemotePassword { get { return (string)this["RemotePassword"]; } set { this["RemotePassword"] = value; } }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int RemotePortAuto { get { return (int)this["RemotePortAuto"]; } set { this["RemotePortAuto"] = value; } }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int RemotePortManual { get { return (int)this["RemotePortManual"]; } set { this["RemotePortManual"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool RemoteRequiresPassword { get { return (bool)this["RemoteRequiresPassword"]; } set { this["RemoteRequiresPassword"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool RunRemoteServer { get { return (bool)this["RunRemoteServer"]; } set { this["RunRemoteServer"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool ShowEQButton { get { return (bool)this["ShowEQButton"]; } set { this["ShowEQButton"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool ShowMasterPanel { get { return (bool)this["ShowMasterPanel"]; } set { this["ShowMasterPanel"] = value; } }

        /// <summary>
        /// Defaults to 100, an int like MasterVolume.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("100")]
        public int SystemLatency { get { return (int)this["SystemLatency"]; } set { this["SystemLatency"] = value; } }
    }
}
