/*
 * Console counterpart of the service host. Program builds it over a core, and Start hands this
 * instance to the core. Stop and reset requests are put off by one second on a pool thread. A stop
 * detaches the core atomically, then stops and disposes it, after which further requests do
 * nothing. User notifications are printed to the console instead of being broadcast.
 */
using System;
using SpringCard.LibCs;

namespace CompanionService
{
    class ServiceConsole : ICompanionServiceBase
    {
        private CompanionServiceCore serviceCore;

        public ServiceConsole(CompanionServiceCore serviceCore)
        {
            this.serviceCore = serviceCore;
        }

        public string GetMode()
        {
            return "console";
        }

        public string GetUniqueId()
        {
            return serviceCore.UniqueId;
        }

        public bool Start()
        {
            Logger.Info("Starting VeldaNix Companion Service console");
            return serviceCore.Start(this);
        }

        private async void StopLater(int time_ms)
        {
            await System.Threading.Tasks.Task.Delay(time_ms);
            Logger.Trace("Stopping the service");

            // Nulling the field in the same atomic step lets only one stop release the core.
            CompanionServiceCore core = System.Threading.Interlocked.Exchange(ref serviceCore, null);
            if (core != null)
            {
                core.Stop();
                core.Dispose();
            }

            Console.WriteLine("Hit any key to close the windows");
        }

        public void StopRequest()
        {
            if (serviceCore != null)
            {
                Logger.Info("Stop requested");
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

        public void NotifyUser(int timeout, string title, string text, string icon)
        {
            Console.WriteLine();
            // The icon is printed upper-cased, and it and the title appear only when present; the
            // text always prints, between blank lines.
            if (!String.IsNullOrEmpty(icon))
                Console.WriteLine("\t{0}", icon.ToUpper());
            if (!String.IsNullOrEmpty(title))
                Console.WriteLine("\t{0}", title);
            Console.WriteLine("\t{0}", text);
            Console.WriteLine();
        }

        public void BroadcastEventMessage(string json_data)
        {
        }
    }
}
