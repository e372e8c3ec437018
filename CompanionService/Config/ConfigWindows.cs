/*
 * Stores configuration as values under SOFTWARE\SpringCard\Companion Service, in HKEY_CURRENT_USER
 * for the User branch or HKEY_LOCAL_MACHINE for the Machine branch. Writes open the key with
 * CreateSubKey, so the key is created on first write. Reads and existence checks use OpenSubKey
 * and treat a missing key as "use the default". Booleans go through the integer path as DWORD 1 or
 * 0. Exceptions in reads, writes and single-value erases are caught and become the default or
 * false.
 */
using Microsoft.Win32;
using SpringCard.LibCs;
using System;
using System.Collections.Generic;

namespace CompanionService.Config
{
    public class ConfigWindows : ConfigBase
    {
        public ConfigWindows()
        {

        }

        public const string ApplicationRegistrySubKey = @"SOFTWARE\SpringCard\Companion Service";

        /// <summary>
        /// Any branch other than User or Machine yields null. The caller owns the returned key and
        /// closes or disposes it.
        /// </summary>
        protected RegistryKey OpenKey(ConfigBranch Branch, bool Writable)
        {
            RegistryKey key = null;

            switch (Branch)
            {
                case ConfigBranch.User:
                    if (Writable)
                        key = Registry.CurrentUser.CreateSubKey(ApplicationRegistrySubKey, Writable);
                    else
                        key = Registry.CurrentUser.OpenSubKey(ApplicationRegistrySubKey);
                    break;

                case ConfigBranch.Machine:
                    if (Writable)
                        key = Registry.LocalMachine.CreateSubKey(ApplicationRegistrySubKey, Writable);
                    else
                        key = Registry.LocalMachine.OpenSubKey(ApplicationRegistrySubKey);
                    break;
            }

            return key;
        }

        /// <summary>
        /// Opens read-only and disposes the key at once, so checking never creates it; EraseConfig
        /// relies on this.
        /// </summary>
        protected bool KeyExists(ConfigBranch Branch)
        {
            switch (Branch)
            {
                case ConfigBranch.User:
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ApplicationRegistrySubKey))
                        if (null != key)
                            return true;
                    break;

                case ConfigBranch.Machine:
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ApplicationRegistrySubKey))
                        if (null != key)
                            return true;
                    break;
            }

            return false;
        }

        /// <summary>
        /// Returns the text "(null)" for a missing value, so every line of the ToString dump has
        /// text after the equals sign.
        /// </summary>
        private string GetValueString(RegistryKey key, string name)
        {
            object raw_value = key.GetValue(name);

            if (raw_value == null)
                return "(null)";

            return raw_value.ToString();
        }

        /// <summary>
        /// Lists Machine values under "HKLM:" first, then User values under "HKCU:", one
        /// tab-indented name=value line each. A branch with no key or no values adds no header, and
        /// "(Empty)" is returned when neither adds a line.
        /// </summary>
        public override string ToString()
        {
            List<string> list = new List<string>();

            RegistryKey key = OpenKey(ConfigBranch.Machine, false);

            if (key != null)
            {
                string[] names = key.GetValueNames();

                if ((null != names) && (names.Length > 0))
                {
                    list.Add("HKLM:");

                    foreach (string name in names)
                    {
                        string value = GetValueString(key, name);
                        list.Add(string.Format("\t{0}={1}", name, value));
                    }
                }
                key.Close();
            }

            key = OpenKey(ConfigBranch.User, false);

            if (key != null)
            {
                string[] names = key.GetValueNames();

                if ((null != names) && (names.Length > 0))
                {
                    list.Add("HKCU:");

                    foreach (string name in names)
                    {
                        string value = GetValueString(key, name);
                        list.Add(string.Format("\t{0}={1}", name, value));
                    }
                }
                key.Close();
            }

            if (list.Count == 0)
                list.Add("(Empty)");

            return string.Join("\n", list);
        }

        /// <summary>
        /// Passing false to DeleteSubKeyTree avoids an exception when the key is already absent.
        /// Other errors, such as lacking rights on HKLM, are not caught here.
        /// </summary>
        public override bool EraseAll(ConfigBranch Branch)
        {
            switch (Branch)
            {
                case ConfigBranch.User:
                    Registry.CurrentUser.DeleteSubKeyTree(ApplicationRegistrySubKey, false);
                    break;

                case ConfigBranch.Machine:
                    Registry.LocalMachine.DeleteSubKeyTree(ApplicationRegistrySubKey, false);
                    break;
            }

            return true;
        }

        public override bool EraseConfig(ConfigBranch Branch, String Name)
        {
            // A branch equal to ConfigBranch.First is refused before any registry access, as in
            // both writers.
            if (Branch == ConfigBranch.First)
                return false;

            // The writable OpenKey below would create the key, so an absent key is treated as the
            // value already being gone and returns true without touching the registry.
            if (!KeyExists(Branch))
                return true;

            try
            {
                logger.debug("{0}:{1}<-(Delete)", Branch, Name);
                RegistryKey key = OpenKey(Branch, true);
                if (key.GetValue(Name) != null)
                    key.DeleteValue(Name);
                key.Close();
                return true;
            }
            catch (Exception ex)
            {
                logger.warning(ex.Message);
                // let it go
            }

            return false; // operation failed
        }

        public override bool WriteString(ConfigBranch Branch, String Name, String Value)
        {
            if (Branch == ConfigBranch.First)
                return false;

            // A null value is stored as an empty string, because RegistryKey.SetValue rejects
            // null.
            if (Value == null)
                Value = "";

            try
            {
                logger.debug("{0}:{1}<-{2}", Branch, Name, Value);
                RegistryKey key = OpenKey(Branch, true);
                key.SetValue(Name, Value, RegistryValueKind.String);
                key.Close();
                return true;
            }
            catch (Exception ex)
            {
                logger.warning(ex.Message);
                return false; // operation failed
            }
        }

        public override String ReadString(ConfigBranch Branch, String Name, String DefaultValue)
        {
            try
            {
                using (RegistryKey key = OpenKey(Branch, false))
                {
                    if (key == null)
                        return DefaultValue;
                    // The cast throws when the stored value is not a string, for example a DWORD,
                    // and the catch then returns DefaultValue.
                    return (String)key.GetValue(Name, DefaultValue);
                }
            }
            catch
            {
                return DefaultValue;
            }
        }

        public override bool WriteInteger(ConfigBranch Branch, String Name, int Value)
        {
            if (Branch == ConfigBranch.First)
                return false;

            try
            {
                logger.debug("{0}:{1}<-{2}", Branch, Name, Value);
                RegistryKey key = OpenKey(Branch, true);
                key.SetValue(Name, Value, RegistryValueKind.DWord);
                key.Close();
                return true;
            }
            catch (Exception ex)
            {
                logger.warning(ex.Message);
                return false; // operation failed
            }
        }

        public override int ReadInteger(ConfigBranch Branch, String Name, int DefaultValue)
        {
            try
            {
                using (RegistryKey key = OpenKey(Branch, false))
                {
                    if (key == null)
                        return DefaultValue;
                    // A value stored as a string fails this unboxing cast and yields DefaultValue,
                    // so a setting written with the wrong type reads as absent.
                    return (int)key.GetValue(Name, DefaultValue);
                }
            }
            catch
            {
                return DefaultValue;
            }
        }

        public override bool WriteBoolean(ConfigBranch Branch, String Name, bool Value)
        {
            return WriteInteger(Branch, Name, Value ? 1 : 0);
        }

        public override bool ReadBoolean(ConfigBranch Branch, string Name, bool DefaultValue)
        {
            // The default goes in as 1 or 0 so a missing value maps back to it. Any stored
            // positive number, for example 2, reads as true; 0 or a negative number reads as
            // false.
            return ReadInteger(Branch, Name, DefaultValue ? 1 : 0) > 0;
        }
    }
}
