/*
 * Runs device discovery: the static Begin parses a JSON command, checks its channel and timeout,
 * builds the lookup for that channel, stores the timeout and calls the subclass's Start. Only
 * "network" builds a run. Subclasses call OnStart, OnDeviceFound and OnStop, which set Running and
 * broadcast DeviceLookup.Begin, Found and End events to the service's event clients, and to the
 * WebSocket server when one exists. Devices are kept per run in foundDevices and also in the
 * process-wide Globals.FoundDevices. End checks that a JSON stop command names this run's channel,
 * stops the run and returns the per-run list as JSON.
 */
using System;
using System.Collections.Generic;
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

    public abstract class LookupCore : LookupSetupBase
    {
        /// <summary>
        /// Channel name fixed by the subclass constructor; it is echoed in Begin and End events and
        /// must equal the Channel of an End command.
        /// </summary>
        private string channel;
        /// <summary>
        /// Seconds, 1 to 60, stored by Begin before Start runs, since LookupNetwork.Start reads it
        /// to arm its stop timer.
        /// </summary>
        protected int timeout;
        /// <summary>
        /// Returns false with errorMsg set when the run could not begin; Begin then drops the
        /// instance and returns null.
        /// </summary>
        protected abstract bool Start(out string errorMsg);

        /// <summary>
        /// Called by End; any exception it throws becomes End's errorMsg instead of escaping.
        /// </summary>
        protected abstract void Stop();

        /// <summary>
        /// Keyed by the id the subclass computes for each device; it belongs to one instance, so
        /// every run starts empty.
        /// </summary>
        protected Dictionary<string, FoundDevice> foundDevices = new Dictionary<string, FoundDevice>();

        protected Logger logger;

        protected LookupCore(string Channel)
        {
            logger = new Logger(GetType().FullName);
            channel = Channel;
        }

        class LookupBeginInfo : JsonableObject
        {
            public string Channel;
            public int Timeout;
        }

        protected void OnStart()
        {
            Running = true;

            var eventData = new LookupBeginInfo();
            eventData.Channel = channel;
            eventData.Timeout = timeout;
            var jsonEvent = new JsonRpcEvent("DeviceLookup.Begin", eventData);

            Globals.Service.BroadcastEventMessage(jsonEvent);
            if (Globals.WebSocketServer != null)
            {
                Globals.WebSocketServer.Broadcast(jsonEvent);
            }
        }

        class LookupEndInfo : JsonableObject
        {
            public string Channel;
            public int Count;
        }

        protected void OnStop()
        {
            Running = false;

            var eventData = new LookupEndInfo();
            eventData.Channel = channel;
            // Number of distinct device ids found during this run.
            eventData.Count = foundDevices.Count();
            var jsonEvent = new JsonRpcEvent("DeviceLookup.End", eventData);

            Globals.Service.BroadcastEventMessage(jsonEvent);
            if (Globals.WebSocketServer != null)
            {
                Globals.WebSocketServer.Broadcast(jsonEvent);
            }
        }

        protected void OnDeviceFound(FoundDevice foundDevice)
        {
            // The global list is created on the first find and kept across runs; Set replaces any
            // earlier record with the same TemporaryId.
            if (Globals.FoundDevices == null)
            {
                Globals.FoundDevices = new FoundDeviceListObject();
            }
            Globals.FoundDevices.Set(foundDevice);

            var jsonEvent = new JsonRpcEvent("DeviceLookup.Found", foundDevice);

            Globals.Service.BroadcastEventMessage(jsonEvent);
            if (Globals.WebSocketServer != null)
            {
                Globals.WebSocketServer.Broadcast(jsonEvent);
            }
        }

        /// <summary>
        /// The defaults null and -1 make a command with a missing property fail validation in
        /// Begin.
        /// </summary>
        class LookupBeginCommand
        {
            public string Channel = null;
            public int Timeout = -1;
        }

        public static LookupCore Begin(string json, out string errorMsg)
        {
            var command = JsonConvert.DeserializeObject<LookupBeginCommand>(json);

            // Timeout must lie in 1..60 inclusive: 0 or 61 is rejected, 60 is accepted, and an
            // absent Timeout keeps -1 and is rejected.
            if (string.IsNullOrEmpty(command.Channel) || (command.Timeout < 1) || (command.Timeout > 60))
            {
                errorMsg = T._("Invalid Parameter");
                return null;
            }

            LookupCore channelRun = null;
            // "ble" is reported as not implemented; any other unknown name is an invalid
            // parameter.
            switch (command.Channel)
            {
                case "network":
                    channelRun = new LookupNetwork();
                    break;

                case "ble":
                    errorMsg = T._("Not Yet Implemented");
                    return null;

                default:
                    errorMsg = T._("Invalid Parameter");
                    return null;
            }

            if (channelRun != null)
            {
                channelRun.timeout = command.Timeout;
                if (!channelRun.Start(out errorMsg))
                {
                    return null;
                }
                return channelRun;
            }

            errorMsg = T._("Internal Error");
            return null;
        }

        class LookupEndCommand
        {
            public string Channel = null;
        }

        /// <summary>
        /// Returns the found devices as JSON, or null when the command is invalid or names another
        /// channel.
        /// </summary>
        public string End(string json, out string errorMsg)
        {
            var command = JsonConvert.DeserializeObject<LookupEndCommand>(json);

            if (string.IsNullOrEmpty(command.Channel))
            {
                errorMsg = T._("Invalid Parameter");
                return null;
            }
            // Exact, case-sensitive comparison with the channel this run was built for.
            if (command.Channel != channel)
            {
                errorMsg = T._("Wrong Channel");
                return null;
            }

            // A failing Stop does not withhold the list: errorMsg carries the exception message
            // and the devices are still returned.
            try
            {
                Stop();
                errorMsg = null;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
            }

            // FoundDevice's ShouldSerialize methods decide which fields appear; a run that found
            // nothing gives an empty array.
            return JsonConvert.SerializeObject(foundDevices.Values.ToArray(), Formatting.Indented);
        }
    }
}
