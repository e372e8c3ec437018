/*
 * Describes the running service as a serializable object and passes requests through to the host.
 * The constructor reads the product version from this assembly's file, the runtime platform, and
 * the mode and unique id reported by the host. These public fields form the JSON produced by
 * ToString. Other methods return system, assembly-version and settings reports as JSON text,
 * forward events and user notifications to the host, and turn control commands into host stop or
 * reset calls.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SpringCard.LibCs;
using SpringCard.LibCs.Windows;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace CompanionService.Common
{
    class ServiceObject: JsonableObject
    {
        public string Name = "VeldaNix Companion Service";
        public string Version;
        public string API = "1.0";
        public string UniqueId;
        public string Platform;
        public string Mode;

        /// <summary>
        /// Private, so the default serializer leaves it out of the JSON; every host call goes
        /// through it.
        /// </summary>
        private ICompanionServiceBase host;

        public ServiceObject(ICompanionServiceBase host)
        {
            this.host = host;
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetAssembly(typeof(ServiceObject)).Location);
            Version = fvi.ProductVersion;
            // The runtime system value is lower-cased before it goes into the JSON.
            Platform = SystemInfo.GetRuntimeSystem().ToString().ToLower();
            Mode = host.GetMode();
            UniqueId = host.GetUniqueId();
        }

        public void BroadcastEventMessage(JsonRpcEvent json_message)
        {
            host.BroadcastEventMessage(json_message.ToString());
        }

        public string GetSystem()
        {
            // We use a JSON object, because we want a formatted object in the output

            JObject output = new JObject();

            Dictionary<string, object> objects = SysInfo.GetObjects();
            foreach (KeyValuePair<string, object> entry in objects)
            {
                Object obj = entry.Value;
                if (obj is string)
                {
                    string s = obj as string;
                    // Directory separators become forward slashes, e.g. C:\Data gives C:/Data on
                    // Windows, so paths read the same on every platform.
                    s = s.Replace(Path.DirectorySeparatorChar, '/');
                    output[entry.Key] = new JValue(s);
                }
                else
                {
                    output[entry.Key] = new JValue(obj);
                }
            }

            return JsonConvert.SerializeObject(output, Formatting.Indented);
        }

        public string GetVersions()
        {
            // We use a JSON object / C# dictionary, because we want element duplicates to be replaced
            JObject output = new JObject();

            Dictionary<string, object> objects = SysInfo.GetObjects();
            foreach (AppInfo.AssemblyInfo dll in AppInfo.GetAssembliesInfo(AppInfo.AssemblyInfoSelect.DotNetModulesInCurrentDirectoryAndSubdirectories))
            {
                // Keys are assembly names, so a later entry with the same name overwrites an
                // earlier one, including entries from the second scan below.
                output[dll.Name] = new JObject(
                    new JProperty("Version", dll.Version),
                    new JProperty("Filename", dll.FileName.Replace(Path.DirectorySeparatorChar, '/'))
                );
            }

            foreach (AppInfo.AssemblyInfo dll in AppInfo.GetAssembliesInfo(AppInfo.AssemblyInfoSelect.OtherFilesInCurrentDirectoryAndSubdirectories))
            {
                output[dll.Name] = new JObject(
                    new JProperty("Version", dll.Version),
                    new JProperty("Filename", dll.FileName.Replace(Path.DirectorySeparatorChar, '/'))
                );
            }

            return JsonConvert.SerializeObject(output, Formatting.Indented);
        }

        public string GetSettings()
        {
            // Reads the global configuration, so Globals.Init must already have run.
            return Common.Globals.ServiceConfig.Settings.ToString();
        }

        private class UiCommand
        {
            public int Time;
            public string Title;
            public string Text;
            public string Icon;
        }

        public bool Ui(string json)
        {
            UiCommand request = JsonConvert.DeserializeObject<UiCommand>(json);

            // A missing or empty Text shows no notification, yet the method still returns true.
            if (!string.IsNullOrEmpty(request.Text))
            {
                host.NotifyUser(request.Time, request.Title, request.Text, request.Icon);
            }

            return true;
        }

        private class ControlCommand
        {
            public string Command;
        }

        public bool Control(string json)
        {
            ControlCommand request = JsonConvert.DeserializeObject<ControlCommand>(json);

            // A missing or empty command is rejected without calling the host.
            if (string.IsNullOrEmpty(request.Command))
            {
                return false;
            }

            // Matching is case-insensitive, so "Stop" and "STOP" both stop the service; unknown
            // commands return false.
            switch (request.Command.ToLower())
            {
                case "stop":
                    host.StopRequest();
                    break;

                case "reset":
                    host.ResetRequest();
                    break;

                default:
                    return false;
            }

            return true;
        }
    }
}
