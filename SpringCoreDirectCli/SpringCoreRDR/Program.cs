/*
 * Runs a console client that optionally starts the RDR on a SpringCore device, prints each
 * incoming device event until ENTER is pressed, then optionally stops the RDR. The main thread
 * creates the event queue and passes it to the shared startup routine. A background thread then
 * blocks on that queue and formats each event. The main thread waits for ENTER, sends the optional
 * stop exchange and runs the common cleanup. Command-line options switch off the start or stop
 * exchange, or turn on timing between events.
 */
using SpringCard.LibCs;
using SpringCard.SpringCore.Direct;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace SpringCoreDirectCli
{
    class Program : SpringCoreProgram
    {
        /// <summary>
        /// Both default to true and are only ever cleared by --no-start and --no-stop in
        /// OnParseArg.
        /// </summary>
        private bool doStart = true;
        private bool doStop = true;
        private bool doMonitor = false;

        /// <summary>
        /// Filled through the reference handed to StartupCommon and drained only by EventProc on
        /// the background thread.
        /// </summary>
        private BlockingCollection<DirectDevice.IncomingEvent> eventQueue;

        public static void Main(string[] args)
        {
            var myApp = new Program();
            myApp.main(args);
        }

        private void main(string[] args)
        {
            // Must exist before StartupCommon, which receives it as an argument.
            eventQueue = new BlockingCollection<DirectDevice.IncomingEvent>();

            // A failed startup returns here, before the event thread exists, so there is nothing
            // to abort.
            if (!StartupCommon(args, true, eventQueue))
                return;

            eventThread = new Thread(EventProc);
            // Marked as background so a thread still blocked in Take cannot keep the process alive
            // after main returns.
            eventThread.IsBackground = true;
            eventThread.Name = "RDR.EventProc";
            eventThread.Start();

            if (doStart)
            {
                logger.info("Starting the RDR");
                if (!device.Exchange(DirectDevice.CLA.RDR, 0xA3, null))
                {
                    logger.fatal("Failed to Start the RDR");
                    eventThread.Abort();
                    CleanupCommon(ExitCode.DeviceStartFailed);
                    return;
                }
            }

            logger.info("Waiting for RDR events, use the ENTER key to exit");
            // Blocks the main thread while EventProc handles events in parallel.
            Console.ReadLine();

            if (doStop)
            {
                logger.info("Stopping the RDR");
                if (!device.Exchange(DirectDevice.CLA.RDR, 0xA0, null))
                {
                    logger.fatal("Failed to Stop the RDR");
                    eventThread.Abort();
                    CleanupCommon(ExitCode.DeviceStopFailed);
                }
            }

            eventThread.Abort();
            CleanupCommon(ExitCode.Success);
        }

        // ----------------------------------------------------------------

        private Stopwatch stopWatch;

        /// <summary>
        /// Runs only on the event thread, so stopWatch is never touched by two threads. Raw events
        /// for which Create returns null are skipped entirely and do not restart the timer.
        /// </summary>
        private void WriteEventToConsole(DirectDevice.IncomingEvent directEvent)
        {
            var evt = DirectDevice.DeviceEvent.Create(directEvent);

            if (evt != null)
            {

                logger.info(evt.ToString());

                // The timer measures from thread start to the first printed event, then between
                // consecutive printed events.
                if (doMonitor)
                {
                    stopWatch.Stop();
                    logger.info(string.Format("Elapsed time {0} ms", stopWatch.ElapsedMilliseconds));

                    // For example, printed events at 500 ms and 2600 ms give 2100 ms, which
                    // exceeds 2000, so the RDR is stopped if allowed and the process ends.
                    if (stopWatch.ElapsedMilliseconds > 2000)
                    {
                        logger.warning(string.Format("WARNING! Elapsed time > 2s ({0} ms)", stopWatch.ElapsedMilliseconds));
                        if (doStop)
                        {
                            logger.info("Stopping the RDR");
                            if (!device.Exchange(DirectDevice.CLA.RDR, 0xA0, null))
                            {
                                logger.fatal("Failed to Stop the RDR");
                                eventThread.Abort();
                                CleanupCommon(ExitCode.DeviceStopFailed);
                            }
                        }
                        // Ends the whole process directly from the event thread, so the main
                        // thread's ReadLine never returns.
                        Environment.Exit(7);
                    }
                    // Reset clears the elapsed count and Start begins the next interval.
                    stopWatch.Reset();
                    stopWatch.Start();
                }
            }
        }

        private Thread eventThread;

        /// <summary>
        /// Loops on the blocking Take until the device-lost marker arrives or an exception ends the
        /// thread.
        /// </summary>
        private void EventProc()
        {
            if (doMonitor)
            {
                // Created here rather than in main, so it is built on the only thread that reads
                // it.
                stopWatch = new Stopwatch();
                stopWatch.Start();
            }
            try
            {
                while (true)
                {
                    var evt = eventQueue.Take();

                    // The log line is written before formatting, so even events that Create
                    // rejects appear in the trace.
                    logger.trace("Incoming event, Sequence={0}, CLA={1:X02}, Data={2}", evt.Sequence, (byte)evt.Class, BinConvert.ToHex(evt.Buffer));

                    WriteEventToConsole(evt);

                    // A Sequence of UInt32.MaxValue is treated as the device having been removed.
                    // That event is still printed first, and then the loop exits.
                    if (evt.Sequence == UInt32.MaxValue)
                    {
                        logger.fatal("Device has been lost");
                        Exit(ExitCode.DeviceRemoved);
                        break;
                    }

                }
            }
            catch (ThreadInterruptedException)
            {
                logger.debug("Event watcher thead interrupted");
            }
            catch (Exception ex)
            {
                logger.error("Event watcher exception: {0}", ex.Message);
            }
        }

        // ----------------------------------------------------------------

        protected override bool OnParseArg(int c, string arg)
        {
            switch (c)
            {
                case 's':
                    doStart = false;
                    break;

                // This case is reachable only through the long --no-stop form, because
                // OverrideArgsString adds just 's' and 'm' as short letters.
                case 257:
                    doStop = false;
                    break;

                case 'm':
                    doMonitor = true;
                    break;

                default:
                    return false;
            }

            return true;
        }

        protected override void OverrideArgsOptions(ref System.Collections.Generic.List<LongOpt> options)
        {
            /*
             * The number in LongOpt() constructor is the value that will be returned by the Getopt class, we took
             * the corresponding lower-case letter, or 257 for --no-stop since 'p' is --pcsc in the base class.
             */
            options.Add(new LongOpt("no-start", Argument.No, null, 's'));
            options.Add(new LongOpt("no-stop", Argument.No, null, 257));
            options.Add(new LongOpt("monitor", Argument.No, null, 'm'));
        }

        protected override void OverrideArgsString(ref string optstring)
        {
            // Appends the short forms of --no-start and --monitor to the base class option string.
            optstring += "sm";
        }

        protected override void Banner()
        {
            Console.WriteLine(" _____         _         _____             _____ ____  _____ ");
            Console.WriteLine("|   __|___ ___|_|___ ___|     |___ ___ ___| __  |    \\| __  |");
            Console.WriteLine("|__   | . |  _| |   | . |   --| . |  _| -_|    -|  |  |    -|");
            Console.WriteLine("|_____|  _|_| |_|_|_|_  |_____|___|_| |___|__|__|____/|__|__|");
            Console.WriteLine("      |_|           |___|                                    ");
        }

        protected override void Usage()
        {
            Console.WriteLine("  " + AppInfo.Name + " [OPTIONS] <ACTION(S)>");
            Console.WriteLine();
            ConsoleTitle("ACTION(S):");
            Console.WriteLine("  --no-start                 Do not send the RDR START command when starting (default is yes)");
            Console.WriteLine("  --no-stop                  Do not send the RDR STOP command when starting (default is yes)");
            Console.WriteLine("  --monitor                  Print time elapsed between 2 events (disabled by default)");
            Console.WriteLine();
            Usage_Common(true);
        }
    }
}
