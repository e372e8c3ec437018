using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CompanionService
{
    /// <summary>
    /// Helpers shared by the service, the tray and the status program.
    /// </summary>
    public static class CompanionServiceUtils
    {
        /// <summary>
        /// Stable identifier of a text (a device path, a reader name, a list): the hex of its MD5, so
        /// it fits in a URL and in a dotted WebSocket method name.
        /// </summary>
        public static string ComputeId(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
            }
        }

        /// <summary>
        /// GUID text of a 16-byte identifier (bytes in their order); null gives null.
        /// </summary>
        public static string ComputeGuid(byte[] guid)
        {
            if (guid == null)
                return null;

            byte[] bytes = new byte[16];
            Array.Copy(guid, bytes, Math.Min(guid.Length, bytes.Length));
            string hex = BitConverter.ToString(bytes).Replace("-", "");
            return string.Format("{0}-{1}-{2}-{3}-{4}", hex.Substring(0, 8), hex.Substring(8, 4), hex.Substring(12, 4), hex.Substring(16, 4), hex.Substring(20));
        }

        private static ProcessStartInfo StartInfo(string exe, string args)
        {
            return new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), args)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
        }

        /// <summary>
        /// Runs a program of the application directory and returns what it wrote to its output.
        /// </summary>
        public static string ExecToString(string exe, string args)
        {
            ProcessStartInfo startInfo = StartInfo(exe, args);
            startInfo.RedirectStandardOutput = true;
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Starts a program of the application directory without waiting for it.
        /// </summary>
        public static void ExecDetached(string exe, string args)
        {
            Process.Start(StartInfo(exe, args));
        }
    }
}
