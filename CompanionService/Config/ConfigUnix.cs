/*
 * Maps the two configuration branches onto two config files, one machine-wide and one under the
 * user's home, accessed through CfgFile. Each operation opens its file anew through OpenConfigFile
 * and keeps no state between calls. When a file cannot be opened, reads return the caller's
 * default, while writes and single-key erases return false.
 */
using System;
using System.IO;
using SpringCard.LibCs;

namespace CompanionService.Config
{
    public class ConfigUnix : ConfigBase
    {
        /// <summary>
        /// When COMPANION_MACHINE_CONFIG is set it replaces the machine path. Being static, it is
        /// read once per process.
        /// </summary>
        public static readonly string MachineConfigFile = Environment.GetEnvironmentVariable("COMPANION_MACHINE_CONFIG") ?? @"/etc/springcard/companion.cfg";
        /// <summary>
        /// With HOME unset the null concatenates as empty, giving /.local/springcard/companion.cfg.
        /// </summary>
        public readonly string UserConfigFile = Environment.GetEnvironmentVariable("HOME") + @"/.local/springcard/companion.cfg";

        public ConfigUnix()
        {
            // Creating the /etc directory needs root; for another user the Machine branch reads its
            // defaults and fails on write, while the User branch still works.
            string conf_dir = Path.GetDirectoryName(MachineConfigFile);
            try
            {
                if (!Directory.Exists(conf_dir))
                    Directory.CreateDirectory(conf_dir);
            }
            catch (UnauthorizedAccessException) { }

            // Unlike the machine directory above, errors here are not caught and propagate out of
            // the constructor.
            string conf_dir_user = Path.GetDirectoryName(UserConfigFile);
            if (!Directory.Exists(conf_dir_user))
                Directory.CreateDirectory(conf_dir_user);
        }

        /// <summary>
        /// Returns null for any branch other than User or Machine, and when the file cannot be
        /// opened (e.g. the Machine file for a user other than root); callers treat null as
        /// "default on read, failure on write".
        /// </summary>
        protected CfgFile OpenConfigFile(ConfigBranch Branch, bool Writable)
        {
            CfgFile cfgFile = null;

            try
            {
                switch (Branch)
                {
                    case ConfigBranch.User:
                        if (Writable)
                            cfgFile = CfgFile.OpenReadWrite(UserConfigFile, true);
                        else
                            cfgFile = CfgFile.OpenReadOnly(UserConfigFile);
                        break;

                    case ConfigBranch.Machine:
                        if (Writable)
                            cfgFile = CfgFile.OpenReadWrite(MachineConfigFile, true);
                        else
                            cfgFile = CfgFile.OpenReadOnly(MachineConfigFile);
                        break;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            return cfgFile;
        }

        public override bool EraseAll(ConfigBranch Branch)
        {
            // A file that cannot be opened counts as nothing to erase and returns true. Otherwise
            // erasing stops at the first key that fails.
            CfgFile cfgFile = OpenConfigFile(Branch, true);

            if (cfgFile == null)
                return true;

            foreach (string key in cfgFile.Read(false))
                if (!cfgFile.Erase(key))
                    return false;

            return true;
        }

        /// <summary>
        /// Returns false both when the file cannot be opened and when Erase fails, so callers such
        /// as Init stop there.
        /// </summary>
        public override bool EraseConfig(ConfigBranch Branch, String Name)
        {
            CfgFile cfgFile = OpenConfigFile(Branch, true);

            if (cfgFile == null)
                return false;
            else
                return cfgFile.Erase(Name);
        }

        public override int ReadInteger(ConfigBranch Branch, String Name, int DefaultValue)
        {
            // Opened without requesting write access, so reads of the machine file do not need
            // write permission.
            CfgFile cfgFile = OpenConfigFile(Branch, false);

            if (cfgFile == null)
                return DefaultValue;
            else
                return cfgFile.ReadInteger(Name, DefaultValue);
        }

        public override String ReadString(ConfigBranch Branch, String Name, String DefaultValue)
        {
            CfgFile cfgFile = OpenConfigFile(Branch, false);

            if (cfgFile == null)
                return DefaultValue;
            else
                return cfgFile.ReadString(Name, DefaultValue);
        }

        public override bool ReadBoolean(ConfigBranch Branch, string Name, bool DefaultValue)
        {
            CfgFile cfgFile = OpenConfigFile(Branch, false);

            if (cfgFile == null)
                return DefaultValue;
            else
                return cfgFile.ReadBoolean(Name, DefaultValue);
        }

        public override bool WriteInteger(ConfigBranch Branch, String Name, int Value)
        {
            CfgFile cfgFile = OpenConfigFile(Branch, true);

            if (cfgFile == null)
                return false;
            else
                return cfgFile.WriteInteger(Name, Value);
        }

        public override bool WriteString(ConfigBranch Branch, String Name, String Value)
        {
            CfgFile cfgFile = OpenConfigFile(Branch, true);

            if (cfgFile == null)
                return false;
            else
                return cfgFile.WriteString(Name, Value);
        }

        public override bool WriteBoolean(ConfigBranch Branch, String Name, bool Value)
        {
            CfgFile cfgFile = OpenConfigFile(Branch, true);

            if (cfgFile == null)
                return false;
            else
                return cfgFile.WriteBoolean(Name, Value);
        }
    }
}
