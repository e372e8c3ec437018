/*
 * Reads and stores the service's settings through the platform store that the base class picks.
 * The install flavour decides which branch holds each value. On Windows the flavour is read from
 * the Machine and User branches and cached; elsewhere it is fixed to all-users-with-service. Most
 * properties go through the internal accessors at the end, which ask MyRegistryBranch for the
 * branch on every call, so values written before a flavour change stay in the branch the old
 * flavour chose. Getters fall back to built-in defaults when a value is absent, and Settings
 * stores its values the same way.
 */
using SpringCard.LibCs;
using System;
using System.IO;

namespace CompanionService.Config
{
    public class CompanionServiceConfig : CompanionConfig
    {
        public CompanionServiceConfig()
        {
            // Settings keeps a reference to this object and uses its internal accessors, so it
            // shares this instance's branch choice.
            Settings = new CompanionServiceSettings(this);
        }

        public const string ServiceFileName = "ElnoBex.exe";
        public const string TrayFileName = "SpringCardCompanionTray.exe";
        public const string StatusFileName = "PridaFen.exe";

        /// <summary>
        /// These numbers are what gets stored under InstallFlavourKey. The value 0 (Portable) is
        /// also what clears a branch. Unknown is only used in memory, as the "not read yet" state
        /// of the cache.
        /// </summary>
        public enum EInstallFlavour
        {
            Unknown = -1,
            Portable = 0,
            SingleUser = 1,
            AllUsersNoService = 2,
            AllUsersWithService = 3
        };

        public const string VendorName = "SpringCard";
        public const string ProductName = "Companion";

        /// <summary>
        /// Cache for the Windows getter. Unknown means storage has not been read since construction
        /// or since Init last reset it.
        /// </summary>
        private EInstallFlavour _InstallFlavour = EInstallFlavour.Unknown;

        public EInstallFlavour InstallFlavour
        {
            get
            {
                // "Non-Windows" implies package install with systemd services
                if (SystemInfo.GetRuntimeSystem() != SystemInfo.RuntimeSystem.Windows)
                    return EInstallFlavour.AllUsersWithService;

                // Windows only below

                if (_InstallFlavour != EInstallFlavour.Unknown)
                    return _InstallFlavour;

                // A missing value reads as 0 in both branches, which the checks below treat as
                // "not set".
                int userFlavour = config.ReadInteger(ConfigBranch.User, InstallFlavourKey, 0);
                int machineFlavour = config.ReadInteger(ConfigBranch.Machine, InstallFlavourKey, 0);

                int flavour = (int)EInstallFlavour.Portable;

                // Machine wins over User. For example, User=1 with Machine=3 gives
                // AllUsersWithService, and Machine=0 with User=1 gives SingleUser. Zero or
                // negative values in a branch are ignored.
                if (machineFlavour > 0)
                    flavour = machineFlavour;
                else if (userFlavour > 0)
                    flavour = userFlavour;

                // Any stored number outside 1..3, for example 7, falls to the default and is
                // cached as Portable.
                switch (flavour)
                {
                    case (int)EInstallFlavour.SingleUser:
                        _InstallFlavour = EInstallFlavour.SingleUser;
                        break;

                    case (int)EInstallFlavour.AllUsersNoService:
                        _InstallFlavour = EInstallFlavour.AllUsersNoService;
                        break;

                    case (int)EInstallFlavour.AllUsersWithService:
                        _InstallFlavour = EInstallFlavour.AllUsersWithService;
                        break;

                    default:
                        _InstallFlavour = EInstallFlavour.Portable;
                        break;
                }

                return _InstallFlavour;
            }

            set
            {
                // Outside Windows only AllUsersWithService is accepted, which matches what the
                // getter there always returns. Any other value throws before anything is written.
                if ((SystemInfo.GetRuntimeSystem() != SystemInfo.RuntimeSystem.Windows) && (value != EInstallFlavour.AllUsersWithService))
                    throw new Exception("This flavour is not supported out of Windows");

                switch (value)
                {
                    case EInstallFlavour.SingleUser:
                        // Any Flavour!=SingleUser overrules the flavour set in HKCU
                        config.WriteInteger(ConfigBranch.Machine, InstallFlavourKey, 0);
                        // Set flavour in HKCU only if no HKLM flavour has been set before
                        // (e.g. install by 'administrator' OK, then update by another user)
                        // Changing user won't operate new choice, but EraseAll() cleans everything
                        if (config.ReadInteger(ConfigBranch.Machine, InstallFlavourKey, 0) == 0)
                            config.WriteInteger(ConfigBranch.User, InstallFlavourKey, (int)value);
                        break;

                    case EInstallFlavour.AllUsersNoService:
                    case EInstallFlavour.AllUsersWithService:
                        // Only Machine is written; by the getter's precedence this already
                        // outranks whatever User holds.
                        config.WriteInteger(ConfigBranch.Machine, InstallFlavourKey, (int)value);
                        break;

                    case EInstallFlavour.Portable:
                        // Clearing both branches to 0 makes the getter's fallback choose Portable.
                        config.WriteInteger(ConfigBranch.Machine, InstallFlavourKey, 0);
                        config.WriteInteger(ConfigBranch.User, InstallFlavourKey, 0);
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Stops at the first branch that fails, so if erasing User fails the Machine branch is
        /// left as it was.
        /// </summary>
        public bool EraseAll()
        {
            // Erase both User and Local Machine branches of the registry
            if (!config.EraseAll(ConfigBranch.User))
                return false;
            if (!config.EraseAll(ConfigBranch.Machine))
                return false;

            return true;
        }

        /// <summary>
        /// Clears the stored flavour, records the new one in its own branch and moves any existing
        /// UniqueId into that branch, so the service keeps its identity across a flavour change.
        /// Returns false at the first failed step. For Portable only the flavour keys are erased
        /// and no id is moved.
        /// </summary>
        public bool Init(EInstallFlavour flavour)
        {
            // Erasing both flavour keys first means a value left over from the previous flavour
            // cannot outrank the new one.
            if (!config.EraseConfig(ConfigBranch.Machine, InstallFlavourKey))
                return false;
            if (!config.EraseConfig(ConfigBranch.User, InstallFlavourKey))
                return false;

            string previousUniqueId = null;

            switch (flavour)
            {
                case EInstallFlavour.SingleUser:
                    // The UniqueId, if any, shall be moved
                    previousUniqueId = config.ReadString(ConfigBranch.Machine, UniqueIdKey, null);
                    if (!config.EraseConfig(ConfigBranch.Machine, UniqueIdKey))
                        return false;
                    if (!config.WriteInteger(ConfigBranch.User, InstallFlavourKey, (int)flavour))
                        return false;
                    break;

                case EInstallFlavour.AllUsersNoService:
                case EInstallFlavour.AllUsersWithService:
                    // The UniqueId, if any, shall be moved
                    previousUniqueId = config.ReadString(ConfigBranch.User, UniqueIdKey, null);
                    config.EraseConfig(ConfigBranch.User, UniqueIdKey);
                    if (!config.WriteInteger(ConfigBranch.Machine, InstallFlavourKey, (int)flavour))
                        return false;
                    break;
            }

            // An absent or empty previous id leaves the target branch as it is, and UniqueId
            // generates one on its next read if none is there.
            if (!String.IsNullOrEmpty(previousUniqueId))
            {
                switch (flavour)
                {
                    case EInstallFlavour.SingleUser:
                        if (!config.WriteString(ConfigBranch.User, UniqueIdKey, previousUniqueId))
                            return false;
                        break;

                    case EInstallFlavour.AllUsersNoService:
                    case EInstallFlavour.AllUsersWithService:
                        if (!config.WriteString(ConfigBranch.Machine, UniqueIdKey, previousUniqueId))
                            return false;
                        break;
                }
            }

            // Dropping the cache makes the next InstallFlavour read pick up the values just
            // written.
            _InstallFlavour = EInstallFlavour.Unknown;
            return true;
        }

        public const string InstallFlavourKey = "InstallFlavour";

        public const string UniqueIdKey = "UniqueId";

        /// <summary>
        /// The first read generates an upper-case GUID and stores it in the flavour's branch, so
        /// later reads return the same value. A stored empty string counts as missing and is
        /// replaced.
        /// </summary>
        public string UniqueId
        {
            get
            {
                string uniqueId = this.ReadString(UniqueIdKey, null);
                if (String.IsNullOrEmpty(uniqueId))
                {
                    uniqueId = Guid.NewGuid().ToString().ToUpper();
                    this.WriteString(UniqueIdKey, uniqueId);
                }
                return uniqueId;
            }
        }

        /// <summary>
        /// Portable, and any flavour not listed, use User; only the two all-users flavours use
        /// Machine.
        /// </summary>
        private ConfigBranch MyRegistryBranch()
        {
            switch (InstallFlavour)
            {
                case EInstallFlavour.SingleUser:
                    return ConfigBranch.User;

                case EInstallFlavour.AllUsersNoService:
                case EInstallFlavour.AllUsersWithService:
                    return ConfigBranch.Machine;
            }

            return ConfigBranch.User;
        }

        public const string ApplicationDirectoryKey = "ApplicationDirectory";

        /// <summary>
        /// Ignores the flavour: it checks Machine first, then User, and returns null when neither
        /// holds a non-empty value.
        /// </summary>
        public string ApplicationDirectory
        {
            get
            {
                string dir = config.ReadString(ConfigBranch.Machine, ApplicationDirectoryKey, null);
                if (string.IsNullOrEmpty(dir))
                    dir = config.ReadString(ConfigBranch.User, ApplicationDirectoryKey, null);
                return dir;
            }
        }

        public CompanionServiceSettings Settings;

        /// <summary>
        /// Enable or disable the REST API
        /// </summary>
        private const string RestServerOpenKey = "HttpRestApiOpen";
        public bool RestServerOpen
        {
            get { return ReadBoolean(RestServerOpenKey, false); }
            set { WriteBoolean(RestServerOpenKey, value); }
        }

        /// <summary>
        /// Default (starting point) Port Number for the REST server
        /// </summary>
        public const int DefaultRestPort = 3998;

        /// <summary>
        /// Port number on which the service shall be listening (REST API)
        /// </summary>
        private const string RestPortKey = "HttpRestApiListenPort";
        public int RestPort
        {
            // A stored 0 is treated as unset, so both a missing and a zero value give 3998.
            get
            {
                int port = ReadInteger(RestPortKey, DefaultRestPort);
                if (port == 0)
                    port = DefaultRestPort;
                return port;
            }
            set { WriteInteger(RestPortKey, value); }
        }

        /// <summary>
        /// Enable or disable the WebSocket API
        /// </summary>
        private const string WebSocketOpenKey = "WebSocketOpen";
        public bool WebSocketOpen
        {
            get { return ReadBoolean(WebSocketOpenKey, false); }
            set { WriteBoolean(WebSocketOpenKey, value); }
        }

        /// <summary>
        /// Default (starting point) Port Number for the WebSocket server
        /// </summary>
        public const int DefaultWebSocketPort = 3997;
        /// <summary>
        /// Port on which the service is listening for incoming WebSocket connections
        /// </summary>
        public const string WebSocketPortKey = "WebSocketListenPort";
        public int WebSocketPort
        {
            get
            {
                // Same 0-to-default mapping as RestPort, giving 3997.
                int port = ReadInteger(WebSocketPortKey, DefaultWebSocketPort);
                if (port == 0)
                    port = DefaultWebSocketPort;
                return port;
            }
            set { WriteInteger(WebSocketPortKey, value); }
        }

        public const string DefaultServerUrl = @"https://companion.example";

        /// <summary>
        /// Default URL of the central server
        /// </summary>
        public const string ServerUrlKey = "ServerUrl";
        public string ServerUrl
        {
            get { return ReadString(ServerUrlKey, DefaultServerUrl); }
            set { WriteString(ServerUrlKey, value); }
        }

        public string ParameterizedServerUrl
        {
            get
            {
                return
                    ServerUrl +
                    "?service-host=127.0.0.1" +
                    "&service-api-port=" + RestPort +
                    "&service-ws-port=" + WebSocketPort +
                    "&service-id=" + UniqueId;
            }
        }

        /// <summary>
        /// Default Root Path for writable data
        /// </summary>
        private string DefaultRootDataPath
        {
            // Expanded from the process environment on each call. Portable and SingleUser share
            // %APPDATA%, while the all-users flavours use %ALLUSERSPROFILE%.
            get
            {
                switch (InstallFlavour)
                {
                    case EInstallFlavour.Portable:
                    case EInstallFlavour.SingleUser:
                        return Environment.ExpandEnvironmentVariables(@"%APPDATA%");

                    case EInstallFlavour.AllUsersNoService:
                    case EInstallFlavour.AllUsersWithService:
                        return Environment.ExpandEnvironmentVariables(@"%ALLUSERSPROFILE%");
                        
                    default:
                        return Environment.ExpandEnvironmentVariables(@"%LOCALAPPDATA%");
                }
            }
        }

        public const string DataPathKey = "DataPath";
        public string DataPath
        {
            get
            {
                // The default is computed, never stored, so it follows the current flavour. For
                // example, AllUsersWithService gives the expanded %ALLUSERSPROFILE% followed by
                // SpringCard\Companion\Data.
                return this.ReadString(DataPathKey, Path.Combine(DefaultRootDataPath, VendorName, ProductName, @"Data"));
            }
            // The value is stored before the directory is created, and creation errors are
            // swallowed, so a path that cannot be created is still stored.
            set
            {
                this.WriteString(DataPathKey, value);
                if (!String.IsNullOrEmpty(value))
                {
                    try
                    {
                        Directory.CreateDirectory(value);
                    }
                    catch {}
                }
            }
        }

        public const string SysLogServerKey = "SysLogServer";
        public string SysLogServer
        {
            get { return ReadString(SysLogServerKey, null); }
            set { WriteString(SysLogServerKey, value); }
        }

        public const string SysLogLevelKey = "SysLogLevel";
        public int SysLogLevel
        {
            get { return ReadInteger(SysLogLevelKey, 3); }
            set { WriteInteger(SysLogLevelKey, value); }
        }

        /// <summary>
        /// Default Root Path for log files
        /// </summary>
        private string DefaultRootLogPath
        {
            get
            {
                // Differs from the data root: SingleUser uses %LOCALAPPDATA% and Portable falls to
                // %TEMP%.
                switch (InstallFlavour)
                {
                    case EInstallFlavour.AllUsersNoService:
                    case EInstallFlavour.AllUsersWithService:
                        return Environment.ExpandEnvironmentVariables(@"%ALLUSERSPROFILE%");

                    case EInstallFlavour.SingleUser:
                        return Environment.ExpandEnvironmentVariables(@"%LOCALAPPDATA%");
                    
                    default:
                        return Environment.ExpandEnvironmentVariables(@"%TEMP%");
                }
            }
        }

        public const string LogDirectoryKey = "LogDirectory";
        public string LogDirectory
        {
            get
            {
                // Same pattern as DataPath, ending in SpringCard\Companion\Logs under the
                // flavour's log root.
                return this.ReadString(LogDirectoryKey, Path.Combine(DefaultRootLogPath, VendorName, ProductName, @"Logs"));
            }
            set
            {
                this.WriteString(LogDirectoryKey, value);
                if (!String.IsNullOrEmpty(value))
                {
                    try
                    {
                        Directory.CreateDirectory(value);
                    }
                    catch { }
                }
            }
        }

        public const string LogFileNameKey = "LogFileName";
        public string LogFileName
        {
            get { return ReadString(LogFileNameKey, @"CompanionService.log"); }
            set { WriteString(LogFileNameKey, value); }
        }

        public const string LogFileLevelKey = "LogFileLevel";
        public int LogFileLevel
        {
            get { return ReadInteger(LogFileLevelKey, 4); }
            set { WriteInteger(LogFileLevelKey, value); }
        }

        public const string LogFileDateKey = "LogFileDate";
        public bool LogFileDate
        {
            get { return ReadBoolean(LogFileDateKey, true); }
            set { WriteBoolean(LogFileDateKey, value); }
        }

        public const string LogFilePurgeKey = "LogFilePurge";
        public int LogFilePurge
        {
            get { return ReadInteger(LogFilePurgeKey, 4); }
            set { WriteInteger(LogFilePurgeKey, value); }
        }

        /// <summary>
        /// Reads go through the getters, so a stored 0 is compared as its default. For example,
        /// with RestPort unset and WebSocketPort stored as 3998, the second check sees 3998 == 3998
        /// and returns false.
        /// </summary>
        public bool IsValid()
        {
            // 0 is a valid port number, but it indicates that we are to use the default port

            if ((RestPort == 0) && (WebSocketPort == 0))
                return false;

            // REST and Web Socket API's port numbers shall be distinct!

            if (RestPort == WebSocketPort)
                return false;

            return true;
        }

        public override string ToString()
        {
            // Json.NET calls every public property getter and includes the Settings field, so
            // serializing can generate and store a UniqueId.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// These route each key to the branch chosen by MyRegistryBranch. CompanionServiceSettings
        /// calls them too.
        /// </summary>
        internal bool WriteString(String Name, String Value)
        {
            return config.WriteString(MyRegistryBranch(), Name, Value);
        }

        internal String ReadString(String Name, String DefaultValue)
        {
            return config.ReadString(MyRegistryBranch(), Name, DefaultValue);
        }

        internal bool WriteInteger(String Name, int Value)
        {
            return config.WriteInteger(MyRegistryBranch(), Name, Value);
        }

        internal int ReadInteger(String Name, int DefaultValue)
        {
            return config.ReadInteger(MyRegistryBranch(), Name, DefaultValue);
        }

        internal bool WriteBoolean(String Name, bool Value)
        {
            return config.WriteBoolean(MyRegistryBranch(), Name, Value);
        }

        internal bool ReadBoolean(String Name, bool DefaultValue)
        {
            return config.ReadBoolean(MyRegistryBranch(), Name, DefaultValue);
        }
    }
}
