/*
 * Validates a network configuration request for a found device, rebuilds its NdduDevice from the
 * stored announce, applies DHCP or static settings and sends one configuration frame through a new
 * NdduManager. A 3-second timer and the device's reply race to finish the run. Stop hands the
 * manager to only one of them, and only that caller broadcasts DeviceSetup.Success or
 * DeviceSetup.Failed. Replies from other MAC addresses are ignored. The call order is Execute, the
 * constructor, then Start; Stop also clears Globals.LookupSetupInstance if it still refers to this
 * run.
 */
using System;
using System.Linq;
using System.Threading;

namespace CompanionService.LookupSetup
{
    using Common;
    using SpringCard.LibCs;
    using SpringCard.LibCs.Nddu;

    using Newtonsoft.Json;
    using System.Net;

    public class SetupNetwork : SetupCore
    {
        /// <summary>
        /// Request body: Dhcp defaults to false, so a request without it must carry a static
        /// address and mask. WritePassword goes into the configuration frame.
        /// </summary>
        class SetupNetworkCommand
        {
            public bool Dhcp = false;
            public string IpAddress = null;
            public string IpMask = null;
            public string IpGateway = null;
            public string DnsServers = null;
            public string WritePassword = null;
        }

        /// <summary>
        /// Kept for OnSuccess, which echoes the requested settings rather than values reported by
        /// the device.
        /// </summary>
        SetupNetworkCommand command;

        NdduManager ndduManager = null;
        /// <summary>
        /// Its MacAddress filters replies and is reported in both events.
        /// </summary>
        NdduDevice ndduDevice;

        Timer timerStop;

        /// <summary>
        /// Seconds to wait for the device's reply before reporting failure.
        /// </summary>
        int timeout = 3;

        /// <summary>
        /// Private: runs are created only through Execute.
        /// </summary>
        private SetupNetwork(FoundDevice foundDevice, SetupNetworkCommand command, NdduDevice ndduDevice) : base(foundDevice)
        {
            this.command = command;
            this.ndduDevice = ndduDevice;
            timerStop = new Timer(TimeoutProc);
        }

        class SetupFailedInfo : JsonableObject
        {
            public string TemporaryId;
            public string Channel;
            public string PhysAddress;
            public int ErrorCode;
            public string ErrorMessage;
        }

        /// <summary>
        /// ErrorCode is -1 for a timeout; otherwise it is the device's non-zero reply code.
        /// </summary>
        protected  void OnFailed(int ErrorCode, string ErrorMessage)
        {
            var eventData = new SetupFailedInfo();
            eventData.TemporaryId = foundDevice.TemporaryId;
            eventData.Channel = foundDevice.Channel;
            eventData.PhysAddress = ndduDevice.MacAddress;
            eventData.ErrorCode = ErrorCode;
            eventData.ErrorMessage = ErrorMessage;
            var jsonEvent = new JsonRpcEvent("DeviceSetup.Failed", eventData);

            Globals.Service.BroadcastEventMessage(jsonEvent);
            if (Globals.WebSocketServer != null)
            {
                Globals.WebSocketServer.Broadcast(jsonEvent);
            }
        }

        class SetupSuccessInfo : JsonableObject
        {
            public string TemporaryId;
            public string Channel;
            public string PhysAddress;
            public bool Dhcp;

            public string IpAddress;
            public string IpMask;
            public string IpGateway;
            public string DnsServers;

            /// <summary>
            /// With Dhcp true, the static address, mask, gateway and DNS fields are left out of the
            /// success event.
            /// </summary>
            public bool ShouldSerializeIpAddress()
            {
                return !Dhcp;
            }
            public bool ShouldSerializeIpMask()
            {
                return !Dhcp;
            }
            public bool ShouldSerializeIpGateway()
            {
                return !Dhcp;
            }
            public bool ShouldSerializeDnsServers()
            {
                return !Dhcp;
            }
        };


        protected void OnSuccess()
        {
            var eventData = new SetupSuccessInfo();
            eventData.TemporaryId = foundDevice.TemporaryId;
            eventData.Channel = foundDevice.Channel;
            eventData.PhysAddress = ndduDevice.MacAddress;
            eventData.Dhcp = command.Dhcp;
            eventData.IpAddress = command.IpAddress;
            eventData.IpMask = command.IpMask;
            eventData.IpGateway = command.IpGateway;
            eventData.DnsServers = command.DnsServers;

            var jsonEvent = new JsonRpcEvent("DeviceSetup.Success", eventData);

            Globals.Service.BroadcastEventMessage(jsonEvent);
            if (Globals.WebSocketServer != null)
            {
                Globals.WebSocketServer.Broadcast(jsonEvent);
            }
        }

        /// <summary>
        /// On expiry, the failure is reported with code -1 when this call took the manager, and
        /// also when Stop throws.
        /// </summary>
        void TimeoutProc(object dummy)
        {
            logger.trace("Stopping NDDU Setup after {0} seconds", timeout);

            try
            {
                // The device's answer came first: it has stopped the run and reports it
                if (!Stop())
                    return;
            }
            catch (Exception ex)
            {
                logger.error("Failed to stop NDDU Setup ({0})", ex.Message);
            }

            OnFailed(-1, "No response from device");
        }

        /// <summary>
        /// Called by the manager for each raw device message. Code 0 reports success; any other
        /// code is reported as a failure with its text.
        /// </summary>
        void OnMessageRaw(string macAddress, int code, string message)
        {
            if (macAddress != ndduDevice.MacAddress)
            {
                logger.debug("Ignoring message from NDDU device {0} (code={1}, text={2})", macAddress, code, message);
                return;
            }

            logger.trace("Message from NDDU device {0} (code={1}, text={2})", macAddress, code, message);

            // Disarms the timer so it does not fire while this reply is handled.
            timerStop.Change(Timeout.Infinite, Timeout.Infinite);
            try
            {
                // The timeout came first: it has stopped the run and reported the failure
                if (!Stop())
                    return;
            }
            catch (Exception ex)
            {
                logger.error("Failed to stop NDDU Setup ({0})", ex.Message);
            }

            if (code == 0)
            {
                OnSuccess();
            }
            else
            {
                OnFailed(code, message);
            }
        }

        /// <summary>
        /// The callback is set before the manager starts and the frame is sent, and the timer is
        /// armed before sending, so a lost reply still ends the run after timeout seconds.
        /// </summary>
        bool Start(out string errorMsg)
        {
            try
            {
                logger.trace("Creating NDDU Setup");
                ndduManager = new NdduManager();

                logger.debug("Setting NDDU callbacks");
                ndduManager.OnDeviceMessageRaw = OnMessageRaw;

                logger.trace("Starting NDDU Setup");
                ndduManager.Start();

                logger.debug("Scheduling the stop timer to expire in {0} second(s)", timeout);
                // One-shot: 3 s gives 3000 ms with no repeat.
                timerStop.Change(1000 * timeout, Timeout.Infinite);

                logger.debug("Sending the setup frame");
                // One frame, with the manager's next sequence number and the request's write
                // password.
                ndduManager.Send(ndduDevice.NetworkConfigMessage(
                    ndduManager.GetNextSequence(),
                    command.WritePassword,
                    null
                    ));

                errorMsg = null;
                Running = true;
                return true;
            }
            catch (Exception ex)
            {
                logger.error("Failed to create NDDU manager ({0})", ex.Message);
                // No timeout may report a second failure, and a manager that started is released
                // (one that did not start fails to stop).
                timerStop.Dispose();
                try
                {
                    ndduManager.Stop();
                    ndduManager.Close();
                }
                catch {}
                // Any exception in creating, starting or sending is reported with this one
                // message.
                errorMsg = T._("NDDU Port Already In Use");
                Running = false;
                return false;
            }
        }

        /// <summary>
        /// Besides closing the socket and releasing the timer, clears the global instance, but only
        /// if it still refers to this run. The manager is taken once, so when the timeout and the
        /// device's answer both stop the run, only the one that closed it gets true.
        /// </summary>
        bool Stop()
        {
            // Cleared on every call, even by the caller that finds the manager already taken.
            Running = false;

            // Takes the manager atomically, so a second caller gets null and returns false.
            NdduManager manager = Interlocked.Exchange(ref ndduManager, null);
            if (manager != null)
            {
                logger.trace("Closing NDDU");
                manager.Stop();
                manager.Close();
                // Only the caller that took the manager disposes the timer.
                timerStop.Dispose();
            }

            // Same lock that LookupNetwork uses around its manager; a newer run stored in the
            // global is left alone.
            lock(Globals.LookupSetupLock)
            {
                if (Globals.LookupSetupInstance == this)
                {
                    Globals.LookupSetupInstance = null;
                }
            }
            return manager != null;
        }

        /// <summary>
        /// Returns the started run, or null with errorMsg when validation or Start fails.
        /// </summary>
        public static SetupNetwork Execute(FoundDevice foundDevice, string json, out string errorMsg)
        {
            var command = JsonConvert.DeserializeObject<SetupNetworkCommand>(json);

            // A static configuration needs an address and a mask; the gateway and DNS servers are
            // optional.
            if (!command.Dhcp)
            {
                if (string.IsNullOrEmpty(command.IpAddress) || string.IsNullOrEmpty(command.IpMask))
                {
                    errorMsg = T._("Invalid Parameter");
                    return null;
                }
            }

            if (!command.Dhcp)
            {
                IPAddress addr;
                // TryParse accepts IPv4 or IPv6 text; the parsed values serve only as a check.
                if (!IPAddress.TryParse(command.IpAddress, out addr))
                {
                    errorMsg = T._("Invalid Address");
                    return null;
                }

                IPAddress mask;
                if (!string.IsNullOrEmpty(command.IpMask))
                {
                    if (!IPAddress.TryParse(command.IpMask, out mask))
                    {
                        errorMsg = T._("Invalid Mask");
                        return null;
                    }
                }

                IPAddress gateway;
                if (!string.IsNullOrEmpty(command.IpGateway))
                {
                    if (!IPAddress.TryParse(command.IpGateway, out gateway))
                    {
                        errorMsg = T._("Invalid Gateway");
                        return null;
                    }
                }
            }

            string dns1 = null;
            string dns2 = null;
            if (!string.IsNullOrEmpty(command.DnsServers))
            {
                var servers = command.DnsServers.Split(';');
                if (servers.Length >= 1)
                {
                    dns1 = servers[0];
                }
                if (servers.Length >= 2)
                {
                    dns2 = servers[1];
                }
            }

            // The device is rebuilt from the announce kept in the found record, not from a fresh
            // lookup.
            var setupNetwork = new SetupNetwork(foundDevice, command, new NdduDevice(foundDevice.NdduAnnounce));
            if (command.Dhcp)
            {
                setupNetwork.ndduDevice.SetDhcpIpConfig();
            }
            else
            {
                setupNetwork.ndduDevice.SetStaticIpConfig(command.IpAddress, command.IpMask, command.IpGateway, dns1, dns2);
            }

            // On failure, Start has already disposed the timer, and the instance is dropped.
            if (!setupNetwork.Start(out errorMsg))
            {
                return null;
            }

            errorMsg = null;
            return setupNetwork;
        }
    }
}
