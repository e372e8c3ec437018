/*
 * Base for setup runs: it holds a logger named after the concrete class and the found device to
 * configure, and inherits the Running flag.
 */
namespace CompanionService.LookupSetup
{
    using Common;
    using SpringCard.LibCs;
    using SpringCard.LibCs.Nddu;

    using Newtonsoft.Json;
    using CompanionService.DeviceObjects;
    using System.Net.NetworkInformation;

    public abstract class SetupCore : LookupSetupBase
    {
        protected Logger logger;
        protected FoundDevice foundDevice;

        protected SetupCore(FoundDevice foundDevice)
        {
            logger = new Logger(GetType().FullName);
            this.foundDevice = foundDevice;
        }
    }
}
