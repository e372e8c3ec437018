using Newtonsoft.Json.Linq;
using SpringCard.LibCs;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace CompanionServiceTray
{
    /// <summary>
    /// Asks the update server for the latest version and starts its installer. The server is the
    /// setting COMPANION_UPDATE_URL (environment), http://127.0.0.1:3990/ by default.
    /// </summary>
    public class CompanionServiceUpdater
    {
        public const string DefaultServerUrl = "http://127.0.0.1:3990/";

        private readonly string serverUrl;

        public CompanionServiceUpdater()
        {
            serverUrl = Environment.GetEnvironmentVariable("COMPANION_UPDATE_URL");
            if (String.IsNullOrEmpty(serverUrl))
                serverUrl = DefaultServerUrl;
            if (!serverUrl.EndsWith("/"))
                serverUrl += "/";
        }

        /// <summary>
        /// A negative interval never checks, 0 checks at every start, otherwise a check is due once
        /// the interval (in days) has passed since the last one.
        /// </summary>
        public bool ShouldCheck(int intervalDays, DateTime last)
        {
            if (intervalDays < 0)
                return false;
            return DateTime.Now >= last.AddDays(intervalDays);
        }

        /// <summary>
        /// GET latest answers {"Version":...,"Url":...}; the URL may be empty.
        /// </summary>
        public bool Check(out string version, out string url)
        {
            version = null;
            url = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "latest");
                request.Timeout = 10000;
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    JObject latest = JObject.Parse(reader.ReadToEnd());
                    version = (string)latest["Version"];
                    url = (string)latest["Url"];
                }
            }
            catch (Exception e)
            {
                Logger.Trace("Updater: {0} did not answer ({1})", serverUrl, e.Message);
                return false;
            }
            return !String.IsNullOrEmpty(version);
        }

        public string GetDownloadUrl(string version)
        {
            return serverUrl + "download/CompanionSetup-" + version + ".exe";
        }

        /// <summary>
        /// Downloads the installer into the temporary folder and starts it with the arguments.
        /// </summary>
        public bool Start(string url, string arguments)
        {
            try
            {
                string fileName = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).LocalPath));
                Logger.Trace("Updater: downloading {0} into {1}", url, fileName);
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(url, fileName);
                }
                Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false });
                return true;
            }
            catch (Exception e)
            {
                Logger.Trace("Updater: {0}", e.Message);
                return false;
            }
        }
    }
}
