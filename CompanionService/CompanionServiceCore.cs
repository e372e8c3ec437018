using CompanionService.Common;
using CompanionService.Config;
using CompanionService.DeviceObjects;
using CompanionService.Status;
using CompanionService.Watchers;
using CompanionService.WebSocket;
using Grapevine.Server;
using SpringCard.LibCs;
using SpringCard.SpringCore.Direct;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace CompanionService
{
    /// <summary>
    /// The service itself, hosted by the Windows service, the console or the tray: Start brings up
    /// the device lists, the REST and WebSocket servers, the watchers and the reader of the device
    /// events, and publishes the status; Stop undoes all of it.
    /// </summary>
    public class CompanionServiceCore : IDisposable
    {
        /// <summary>
        /// Name of the WebSocket event relaying a user notification when the host has no desktop
        /// (params: Time, Title, Text, Icon, as in POST /service/ui).
        /// </summary>
        public const string UserNotificationEvent = "Service.Notification";

        private readonly object locker = new object();
        private readonly CompanionServiceConfig config;
        private bool started;
        private CancellationTokenSource eventReaderCancel;
        private Thread eventReader;

        /// <summary>
        /// isBackground: true when hosted by ElnoBex.exe (service or console), false in the tray.
        /// </summary>
        public CompanionServiceCore(bool isBackground, CompanionServiceConfig config)
        {
            this.config = config;
            // Read once: the config creates the id on its first read
            UniqueId = config.UniqueId;
        }

        public string UniqueId { get; private set; }

        public bool Start(ICompanionServiceBase host)
        {
            lock (locker)
            {
                if (started)
                    return false;

                if (!config.IsValid())
                {
                    Logger.Error("Invalid configuration: the REST and WebSocket ports must differ");
                    return false;
                }

                started = true;
                try
                {
                    Globals.Init(host, config);

                    eventReaderCancel = new CancellationTokenSource();
                    eventReader = new Thread(ReadEvents) { IsBackground = true, Name = "DeviceEvents" };
                    eventReader.Start();

                    Logger.Info("Starting the REST server on port {0}", config.RestPort);
                    Globals.RestServer = new RESTServer(config.RestServerOpen ? new[] { "+" } : new[] { "127.0.0.1", "localhost" }, config.RestPort);
                    Globals.RestServer.Start();

                    Logger.Info("Starting the WebSocket server on port {0}", config.WebSocketPort);
                    Globals.WebSocketServer = new CompanionWebSocketServer(config.WebSocketPort, config.WebSocketOpen);
                    if (!Globals.WebSocketServer.Start())
                        throw new Exception("The WebSocket server did not start");

                    StartWatchers();

                    new CompanionServiceStatus
                    {
                        Mode = host.GetMode(),
                        Version = Globals.Service.Version,
                        ProcessId = Process.GetCurrentProcess().Id,
                        ProcessUser = Environment.UserDomainName + "/" + Environment.UserName,
                        ProcessBinary = Assembly.GetEntryAssembly().Location.Replace('\\', '/'),
                        RestPort = config.RestPort,
                        WebSocketPort = config.WebSocketPort
                    }.Publish();
                }
                catch (Exception e)
                {
                    Logger.Error("Failed to start the service: {0}", e.Message);
                    StopLocked();
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// May be called more than once, and after a failed Start.
        /// </summary>
        public void Stop()
        {
            lock (locker)
            {
                StopLocked();
            }
        }

        private void StopLocked()
        {
            if (!started)
                return;
            started = false;

            Logger.Info("Stopping the service");
            StopWatchers();

            if (Globals.WebSocketServer != null)
            {
                Globals.WebSocketServer.Stop();
                Globals.WebSocketServer.Dispose();
                Globals.WebSocketServer = null;
            }

            if (Globals.RestServer != null)
            {
                Globals.RestServer.Dispose();
                Globals.RestServer = null;
            }

            if (eventReader != null)
            {
                eventReaderCancel.Cancel();
                eventReader.Join();
                eventReader = null;
            }

            Globals.LookupSetupInstance = null;
            Globals.Cleanup();
            CompanionServiceStatus.Cleanup();
            Logger.Info("Service stopped");
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Waits (so the reply to the request is sent first), then enumerates the devices and readers
        /// anew; the servers keep running.
        /// </summary>
        public async void ResetLater(int delayMs)
        {
            await Task.Delay(delayMs);
            lock (locker)
            {
                if (!started)
                    return;
                try
                {
                    StopWatchers();
                    Globals.ReInit();
                    StartWatchers();
                }
                catch (Exception e)
                {
                    Logger.Error("Failed to reset the service: {0}", e.Message);
                }
            }
        }

        private class UserNotification : JsonableObject
        {
            public int Time;
            public string Title;
            public string Text;
            public string Icon;
        }

        /// <summary>
        /// Relays a notification to the WebSocket clients (a service has no desktop to show it on).
        /// </summary>
        public void BroadcastUserNotification(int timeout, string title, string text, string icon)
        {
            CompanionWebSocketServer server = Globals.WebSocketServer;
            if (server != null)
                server.Broadcast(new JsonRpcEvent(UserNotificationEvent, new UserNotification { Time = timeout, Title = title, Text = text, Icon = icon }));
        }

        private void StartWatchers()
        {
            Globals.DeviceWatcherInstance = new DeviceWatcher();
            Globals.DeviceWatcherInstance.Start();
            if (Globals.PcscReaders != null)
            {
                Globals.PcscWatcherInstance = new PcscWatcher();
                Globals.PcscWatcherInstance.Start();
            }
        }

        private void StopWatchers()
        {
            if (Globals.DeviceWatcherInstance != null)
            {
                Globals.DeviceWatcherInstance.Stop();
                Globals.DeviceWatcherInstance = null;
            }
            if (Globals.PcscWatcherInstance != null)
            {
                Globals.PcscWatcherInstance.Stop();
                Globals.PcscWatcherInstance = null;
            }
        }

        /// <summary>
        /// Sends the events the devices post (tag read, reader state) to the host and to the
        /// WebSocket clients.
        /// </summary>
        private void ReadEvents()
        {
            try
            {
                while (true)
                {
                    DirectDevice.IncomingEvent incomingEvent = Globals.eventQueue.Take(eventReaderCancel.Token);
                    try
                    {
                        JsonRpcDeviceEvent jsonEvent = JsonRpcDeviceEvent.Create(DirectDevice.DeviceEvent.Create(incomingEvent));
                        if (jsonEvent == null || jsonEvent.Data == null)
                            continue;
                        Globals.Service.BroadcastEventMessage(jsonEvent);
                        CompanionWebSocketServer server = Globals.WebSocketServer;
                        if (server != null)
                            server.Broadcast(jsonEvent);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Failed to forward a device event: {0}", e.Message);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
