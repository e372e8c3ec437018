using SpringCard.LibCs;

namespace CompanionService.Config
{
    /// <summary>
    /// Base for the service and tray configurations; picks the storage backend once, at
    /// construction, from the runtime system.
    /// </summary>
    public abstract class CompanionConfig
    {
        private Logger logger;
        private int instance;

        protected CompanionConfig()
        {
            // The instance counter is per object and starts at zero, so every logger gets the tag
            // "0".
            logger = new Logger(this, (instance++).ToString());

            if (SystemInfo.GetRuntimeSystem() == SystemInfo.RuntimeSystem.Windows)
                config = new ConfigWindows();
            else
                config = new ConfigUnix();
        }

        protected ConfigBase config;
    }
}
