/*
 * Subclasses supply Poll, and Start and Stop share the stop event and thread, each Start making
 * fresh ones.
 */
using SpringCard.LibCs;
using System;
using System.Threading;

namespace CompanionService.Watchers
{
    /// <summary>
    /// Runs Poll on a background thread every PollPeriodMs, from Start to Stop; Start may be called
    /// again after Stop.
    /// </summary>
    abstract class Watcher
    {
        protected const int PollPeriodMs = 2000;

        private ManualResetEvent stopEvent;
        private Thread thread;

        public void Start()
        {
            stopEvent = new ManualResetEvent(false);
            thread = new Thread(Run) { IsBackground = true, Name = GetType().Name };
            thread.Start();
        }

        public void Stop()
        {
            stopEvent.Set();
            // Joined before disposing, since Run may still be waiting on the event.
            thread.Join();
            stopEvent.Dispose();
        }

        private void Run()
        {
            // WaitOne returns true once Stop sets the event, ending the loop; the first Poll runs
            // a full period after Start.
            while (!stopEvent.WaitOne(PollPeriodMs))
            {
                try
                {
                    Poll();
                }
                catch (Exception e)
                {
                    // Only the message is logged, and polling goes on at the next period.
                    Logger.Error("{0}: {1}", GetType().Name, e.Message);
                }
            }
        }

        protected abstract void Poll();
    }
}
