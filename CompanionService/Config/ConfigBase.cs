/*
 * Defines the storage contract that the Windows and Unix back ends implement. Every read takes a
 * branch and a fallback, which is returned when the value is absent, and writes and erases report
 * success as a bool.
 */
using System;
using SpringCard.LibCs;

namespace CompanionService.Config
{
    public abstract class ConfigBase
    {
        protected Logger logger;

        protected ConfigBase()
        {
            logger = new Logger(this);
        }

        public abstract bool EraseAll(ConfigBranch Branch);
        public abstract bool EraseConfig(ConfigBranch Branch, String Name);

        public abstract String ReadString(ConfigBranch Branch, String Name, String DefaultValue);
        public abstract bool WriteString(ConfigBranch Branch, String Name, String Value);

        public abstract int ReadInteger(ConfigBranch Branch, String Name, int DefaultValue);
        public abstract bool WriteInteger(ConfigBranch Branch, String Name, int Value);

        public abstract bool ReadBoolean(ConfigBranch Branch, String Name, bool DefaultValue);
        public abstract bool WriteBoolean(ConfigBranch Branch, String Name, bool Value);
    }
}
