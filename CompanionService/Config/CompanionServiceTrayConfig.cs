using System;
using System.Globalization;

namespace CompanionService.Config
{
    /// <summary>
    /// Tray tool settings, stored in HKLM when global and in HKCU otherwise, with no fallback
    /// between the two branches.
    /// </summary>
    public class CompanionServiceTrayConfig : CompanionConfig
    {
        private bool global;

        public CompanionServiceTrayConfig(bool global)
        {
            this.global = global;
        }

        private ConfigBranch MyRegistryBranch()
        {
            if (global)
                return ConfigBranch.Machine;
            else
                return ConfigBranch.User;
        }

        /// <summary>
        /// If set, the splash screen will never be displayed
        /// </summary>
        public const string DisableSplashScreenKey = "TrayDisableSplashScreen";
        public bool DisableSplashScreen
        {
            get { return config.ReadBoolean(MyRegistryBranch(), DisableSplashScreenKey, false); }
            set { config.WriteBoolean(MyRegistryBranch(), DisableSplashScreenKey, value); }
        }

        /// <summary>
        /// If set, there will be no "Exit" item in the tray menu
        /// </summary>
        public const string DisableExitMenuKey = "TrayDisableExitMenu";
        public bool DisableExitMenu
        {
            get { return config.ReadBoolean(MyRegistryBranch(), DisableExitMenuKey, false); }
            set { config.WriteBoolean(MyRegistryBranch(), DisableExitMenuKey, value); }
        }

        /// <summary>
        /// If set, there will be no confirmation when exiting the tray
        /// </summary>
        public const string DisableExitConfirmKey = "TrayDontConfirmExit";
        public bool DisableExitConfirm
        {
            get { return config.ReadBoolean(MyRegistryBranch(), DisableExitConfirmKey, false); }
            set { config.WriteBoolean(MyRegistryBranch(), DisableExitConfirmKey, value); }
        }

        /// <summary>
        /// If set, there will be no "Options" item in the tray menu when run by an user with no admin rights
        /// </summary>
        public const string DisableOptionsIfNotAdminKey = "TrayNotAdminNoOptions";
        public bool DisableOptionsIfNotAdmin
        {
            get { return config.ReadBoolean(MyRegistryBranch(), DisableOptionsIfNotAdminKey, false); }
            set { config.WriteBoolean(MyRegistryBranch(), DisableOptionsIfNotAdminKey, value); }
        }

        /// <summary>
        /// If set, new version will not only be checked for, but automatically downloaded and installed
        /// </summary>
        public const string AutoUpdateKey = "AutoUpdate";
        public bool AutoUpdate
        {
            get { return config.ReadBoolean(MyRegistryBranch(), AutoUpdateKey, false); }
            set { config.WriteBoolean(MyRegistryBranch(), AutoUpdateKey, value); }
        }

        /// <summary>
        /// Interval (in days) between two check of new version of the Companion Service suite
        /// </summary>
        public const string VersionCheckIntervalKey = "VersionCheckInterval";
        public int VersionCheckInterval
        {
            // 0 is returned when unset; its meaning is left to the caller.
            get { return config.ReadInteger(MyRegistryBranch(), VersionCheckIntervalKey, 0); }
            set { config.WriteInteger(MyRegistryBranch(), VersionCheckIntervalKey, value); }
        }

        /// <summary>
        /// Date of last check for new version of the Companion Service suite
        /// </summary>
        public const string VersionCheckLastKey = "VersionCheckLast";
        /// <summary>
        /// Stored as an invariant "yyyy-MM-dd" string, so the time of day is dropped; for example
        /// 2024-03-05 14:00 reads back as midnight.
        /// </summary>
        public DateTime VersionCheckLast
        {
            get
            {
                try
                {
                    string lastCheckString = config.ReadString(MyRegistryBranch(), VersionCheckLastKey, "");
                    if (!String.IsNullOrEmpty(lastCheckString))
                    {
                        return DateTime.ParseExact(lastCheckString, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    }
                }
                catch {}
                // A missing or unparsable value gives DateTime.MinValue, so any interval check
                // finds a check overdue.
                return DateTime.MinValue;
            }
            set { config.WriteString(MyRegistryBranch(), VersionCheckLastKey, value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); }
        }
    }
}
