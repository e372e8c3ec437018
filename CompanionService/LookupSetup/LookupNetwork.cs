using System;
using System.Linq;
using System.Threading;

namespace CompanionService.LookupSetup
{
    using Common;
    using SpringCard.LibCs;
    using SpringCard.LibCs.Nddu;

    using Newtonsoft.Json;
    using CompanionService.DeviceObjects;
    using System.Net.NetworkInformation;

    /// <summary>
    /// Network lookup: sends a lookup frame now and then once a second until the timeout stops the
    /// run.
    /// </summary>
    internal class LookupNetwork : LookupCore
    {
        NdduManager ndduManager = null;

        Timer timerLookup;
        Timer timerStop;

        public LookupNetwork() : base("network")
        {
            // Both timers are created inactive and are armed only in Start.
            timerLookup = new Timer(LookupProc);
            timerStop = new Timer(TimeoutProc);
        }

        void LookupProc(object dummy)
        {
            // A tick can arrive while or after Stop closes the manager, so it is checked and used
            // under the lock Stop holds.
            lock (Globals.LookupSetupLock)
            {
                if (ndduManager != null)
                {
                    ndduManager.Lookup();
                }
            }
        }

        void TimeoutProc(object dummy)
        {
            logger.trace("Stopping NDDU Lookup after {0} seconds", timeout);

            try
            {
                Stop();
            }
            catch (Exception ex)
            {
                logger.error("Failed to stop NDDU Lookup ({0})", ex.Message);
            }
        }

        /// <summary>
        /// Any exception here is reported as the port being in use, whatever its real cause.
        /// </summary>
        protected override bool Start(out string errorMsg)
        {
            try
            {
                logger.trace("Creating NDDU Lookup");
                ndduManager = new NdduManager();

                logger.debug("Setting NDDU callbacks");
                ndduManager.OnLookup = OnLookup;
                ndduManager.OnDeviceData = OnDeviceData;

                logger.trace("Starting NDDU Lookup");
                ndduManager.Start();

                logger.debug("Scheduling the stop timer to expire in {0} second(s)", timeout);
                // Timeout is in seconds; for example 10 gives a one-shot stop after 10000 ms.
                timerStop.Change(1000 * timeout, Timeout.Infinite);

                logger.debug("Sending the first lookup frame");
                ndduManager.Lookup();

                // With a timeout of 1 second, the stop fires before any tick would, so only the
                // first frame is sent.
                if (timeout > 1)
                {
                    logger.debug("Scheduling the lookup timer to poll every second");
                    timerLookup.Change(1000, 1000);
                }

                errorMsg = null;
                OnStart();
                return true;
            }
            catch (Exception ex)
            {
                logger.error("Failed to create NDDU manager ({0})", ex.Message);
                // The run did not begin: no stop may end it later, and a manager that started is
                // released (one that did not start fails to stop).
                timerStop.Change(Timeout.Infinite, Timeout.Infinite);
                try
                {
                    ndduManager.Stop();
                    ndduManager.Close();
                }
                catch {}
                errorMsg = T._("NDDU Port Already In Use");
                return false;
            }
        }

        /// <summary>
        /// Disarms both timers first; the close is done under the lock, and OnStop fires only when
        /// a manager was open, so End is broadcast once even if both the timer and End call Stop.
        /// </summary>
        protected override void Stop()
        {
            timerLookup.Change(Timeout.Infinite, Timeout.Infinite);
            timerStop.Change(Timeout.Infinite, Timeout.Infinite);

            lock (Globals.LookupSetupLock)
            {
                if (ndduManager != null)
                {
                    logger.trace("Closing NDDU");
                    ndduManager.Stop();
                    ndduManager.Close();
                    ndduManager = null;
                    OnStop();
                }
            }
        }

        void OnLookup(string info)
        {
            logger.debug("Got a lookup frame: {0}", info);
        }

        void OnDeviceData(NdduDevice device)
        {
            logger.debug("Got a device data frame: {0}", device.Announce);

            // The id comes from the MAC, so repeated answers from one device map to a single entry
            // and raise Found only once.
            var id = CompanionServiceUtils.ComputeId("MAC:" + device.MacAddress);
            if (!foundDevices.ContainsKey(id))
            {
                var foundDevice = FoundDevice.Instantiate(id, device, Globals.Devices);
                foundDevices[id] = foundDevice;
                OnDeviceFound(foundDevice);
            }
        }
    }
}
