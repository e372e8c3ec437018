/*
 * Hosts the companion core as a Windows service. The constructor takes a core that is already
 * built. OnStart hands this instance to the core and stops the service if the core is missing or
 * fails to start; OnStop detaches the core, then stops and disposes it. Stop and reset requests
 * come in through the interface methods and are put off by one second on a pool thread. Once the
 * core is detached, the notify, stop and reset methods do nothing.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;

using SpringCard.LibCs;

namespace CompanionService
{
    internal class ElnoBex : ServiceBase, ICompanionServiceBase
    {
        public const string ServiceName = "ElnoBex";
        /// <summary>
        /// Milliseconds Program waits for the service to reach Running or Stopped after it sends a
        /// start or stop command.
        /// </summary>
        public const uint ControlTimeout = 5000;

        private CompanionServiceCore serviceCore;
        private IContainer components;

        public ElnoBex(CompanionServiceCore serviceCore)
        {
            InitializeComponent();
            this.serviceCore = serviceCore;
        }

        protected override void OnStart(string[] args)
        {
            if (serviceCore == null)
            {
                Logger.Error("Internal error - service core can't be null");
                // ServiceBase.Stop makes the service manager call OnStop, which finds the null
                // core and only logs.
                Stop();
                return;
            }

            Logger.Trace("Service starting");
            if (serviceCore.Start(this))
                Logger.Info("Service started");
            else
            {
                Logger.Error("Failed to start the service");
                Stop();
            }
        }

        protected override void OnStop()
        {
            if (serviceCore == null)
            {
                Logger.Error("Internal error");
                return;
            }

            Logger.Trace("Service stopping");

            // Taking the core and nulling the field in one atomic step means only one caller stops
            // and disposes it, even if OnStop runs twice.
            CompanionServiceCore core = System.Threading.Interlocked.Exchange(ref serviceCore, null);
            if (core != null)
            {
                core.Stop();
                core.Dispose();
            }

            Logger.Info("Service stopped");
        }

        public string GetMode()
        {
            return "service";
        }

        public string GetUniqueId()
        {
            return serviceCore.UniqueId;
        }

        private async void StopLater(int time_ms)
        {
            await System.Threading.Tasks.Task.Delay(time_ms);
            // ServiceBase.Stop leads to OnStop, which releases the core.
            Stop();
        }

        public void NotifyUser(int timeout, string title, string text, string icon)
        {
            Logger.Trace("User notification (title={0}, text={1}, icon={2}, timeout={3})", title, text, icon, timeout);
            if (serviceCore != null)
                serviceCore.BroadcastUserNotification(timeout, title, text, icon);
        }

        public void BroadcastEventMessage(string json_data)
        {
        }

        public void StopRequest()
        {
            if (serviceCore != null)
            {
                Logger.Info("Stop requested");
                // Returns at once; the service stops about one second later.
                System.Threading.Tasks.Task.Run(async () => { StopLater(1000); }).ConfigureAwait(false);
            }
        }

        public void ResetRequest()
        {
            if (serviceCore != null)
            {
                Logger.Info("Reset requested");
                System.Threading.Tasks.Task.Run(async () => { serviceCore.ResetLater(1000); }).ConfigureAwait(false);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
        }
    }
}
