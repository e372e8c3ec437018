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
        private static int instance;

        protected CompanionConfig()
        {
            // The instance counter is shared by all objects, so each logger gets its own tag.
            logger = new Logger(this, (instance++).ToString());

            if (SystemInfo.GetRuntimeSystem() == SystemInfo.RuntimeSystem.Windows)
                config = new ConfigWindows();
            else
                config = new ConfigUnix();
        }

        protected ConfigBase config;
    }
}
