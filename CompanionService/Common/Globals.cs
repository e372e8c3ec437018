/*
 * Holds the process-wide objects shared across the service: the configuration, the service
 * description, the device and PC/SC reader lists, and slots for watchers, servers and the setup
 * lookup that other code assigns. Init must run first, because it creates the event queue and
 * stores the configuration that ReInit reads. ReInit and Cleanup then rebuild or release only the
 * enumerated lists. The PC/SC reader list is created only when the settings enable PC/SC, so it
 * may stay null.
 */
using CompanionService.Config;
using CompanionService.DeviceObjects;
using CompanionService.LookupSetup;
using CompanionService.Pcsc;
using CompanionService.Watchers;
using Grapevine.Server;
using SpringCard.LibCs;
using SpringCard.SpringCore.Direct;
using System.Collections.Concurrent;

namespace CompanionService.Common
{
    static class Globals
    {
        public static ServiceObject Service;
        public static DeviceListObject Devices;
        public static FoundDeviceListObject FoundDevices;
        public static PcscReaderListObject PcscReaders;
        public static LookupSetupBase LookupSetupInstance;
        public static RESTServer RestServer;
        public static WebSocket.CompanionWebSocketServer WebSocketServer;
        /// <summary>
        /// Created once in Init; ReInit and Cleanup never replace it, so queued events outlive a
        /// re-enumeration.
        /// </summary>
        public static BlockingCollection<DirectDevice.IncomingEvent> eventQueue;
        public static DeviceWatcher DeviceWatcherInstance;
        public static PcscWatcher PcscWatcherInstance;
        public static CompanionServiceConfig ServiceConfig;


        public static void Init(ICompanionServiceBase host, CompanionServiceConfig serviceConfig)
        {
            eventQueue = new BlockingCollection<DirectDevice.IncomingEvent>();

            Logger.Info("Creating the Companion Service object");
            ServiceConfig = serviceConfig;
            Service = new ServiceObject(host);

            Logger.Info("Enumerating the devices");
            Devices = new DeviceListObject();

            if(ServiceConfig.Settings.PcscEnabled)
            {
                Logger.Info("Enumerating the PC/SC readers");
                PcscReaders = new PcscReaderListObject();
            }

            Logger.Info("Enumeration done");
        }

        public static void ReInit()
        {
            // Releasing the old lists first means that if PC/SC has since been disabled,
            // PcscReaders ends up null instead of keeping a stale list.
            Cleanup();

            Logger.Info("Re-enumerating the devices");
            Devices = new DeviceListObject();

            if (ServiceConfig.Settings.PcscEnabled)
            {
                Logger.Info("Re-enumerating the PC/SC readers");
                PcscReaders = new PcscReaderListObject();
            }

            Logger.Info("Enumeration done");
        }

        public static void Cleanup()
        {
            if (Devices != null)
            {
                Devices.Cleanup();
                Devices = null;
            }

            if (PcscReaders != null)
            {
                PcscReaders.Cleanup();
                PcscReaders = null;
            }
        }

        public static object LookupSetupLock = new object();
    }
}
