using CompanionService.Common;
using SpringCard.LibCs;

namespace CompanionService.Watchers
{
    /// <summary>
    /// Re-enumerates the devices (and the PC/SC readers linked to them) when the list of devices
    /// seen by the system changes.
    /// </summary>
    class DeviceWatcher : Watcher
    {
        private string deviceListHash;

        public DeviceWatcher()
        {
            deviceListHash = Globals.Devices.GetDeviceListHash();
        }

        protected override void Poll()
        {
            string hash = Globals.Devices.GetDeviceListHash();
            if (hash == deviceListHash)
                return;
            deviceListHash = hash;

            Logger.Info("The list of devices has changed");
            Globals.Devices.UpdateList();
            // Updating the devices drops the virtual parents of the PC/SC readers
            if (Globals.PcscReaders != null)
                Globals.PcscReaders.UpdateList();
        }
    }
}
