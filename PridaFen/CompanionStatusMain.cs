/*
 * Reports the Companion Service status, either as console text or in a window. Main first parses
 * the command line with ParseArgs, which fills the static flags and sets up console logging. If
 * parsing succeeds, Main reads the current status and a fresh config. It then hands both to
 * StatusForm in window mode, or prints the status otherwise. The pause prompt runs afterwards on
 * every path, including after a parse failure.
 */
using CompanionService.Config;
using CompanionService.Status;
using SpringCard.LibCs;
using SpringCard.LibCs.Windows;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PridaFen
{
    class CompanionStatusMain
    {
        /// <summary>
        /// Set by --pause or -w while arguments are parsed. Flags are applied in order, so "--pause
        /// --bogus" still sets it before parsing fails.
        /// </summary>
        private static bool pause;
        /// <summary>
        /// Set by --window or -W. Any value given to the long option is ignored.
        /// </summary>
        private static bool window;

        [STAThread]
        static void Main(string[] args)
        {
            if (!ParseArgs(args))
            {
                Logger.Fatal("Invalid parameters, exiting");
            }
            else
            {
                // A null status is handled downstream: the console prints {} and the form shows
                // one of its two not-running panels.
                CompanionServiceStatus status = CompanionServiceStatus.ReadCurrent();

                CompanionServiceConfig config = new CompanionServiceConfig();

                if (window)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new StatusForm(status, config));
                }
                else if (status == null)
                {
                    // Prints {} in place of the status text when no status could be read.
                    Console.WriteLine("{}");
                }
                else
                {
                    Console.WriteLine(status.ToString());
                }
            }

            // Checked outside the parse branch, so a rejected command line still waits for a key
            // when the flag was set first.
            if (pause)
            {
                Console.WriteLine("Hit any key to exit.");
                Console.ReadKey();
            }
        }

        private static void ShowHelp()
        {
            Console.WriteLine("Usage: {0} [options]", "PridaFen.exe");
            Console.WriteLine("\toptions:");
            Console.WriteLine("\t\t--window");
            Console.WriteLine("\t\t--verbose [level]");
        }

        private static bool ParseArgs(string[] args)
        {
            Getopt g;
            int opt;
            List<LongOpt> lo = new List<LongOpt>();

            lo.Add(new LongOpt("window", Argument.Optional, null, 'W'));
            lo.Add(new LongOpt("verbose", Argument.Optional, null, 'v'));
            lo.Add(new LongOpt("pause", Argument.No, null, 'w'));
            lo.Add(new LongOpt("help", Argument.No, null, 'h'));

            var exeName = "PridaFen.exe";
            // In "v::" the double colon makes the verbose value optional; W, w and h take none.
            g = new Getopt(exeName, args, "Wv::wh", lo.ToArray());
            g.Opterr = true;

            while ((opt = g.getopt()) != -1)
            {
                var optarg = g.Optarg;
                // A value such as "=3" is reduced to "3" before it is used.
                if (optarg != null && optarg.StartsWith("="))
                {
                    optarg = optarg.Substring(1);
                }

                switch (opt)
                {
                    case 'v':  /* Verbose mode */
                        if (optarg != null)
                        {
                            SystemConsole.Show();
                            Logger.ConsoleLevel = Logger.StringToLevel(optarg);
                            Logger.Trace("Verbose mode (level {0})", Logger.ConsoleLevel);
                        }
                        else
                        {
                            SystemConsole.Show();
                            // Without a value, verbose mode logs everything down to TRACE.
                            Logger.ConsoleLevel = Logger.Level.TRACE;
                            Logger.Trace("Verbose mode");
                        }
                        break;

                    case 'w':  /* Wait for key before exiting */
                        pause = true;
                        break;

                    case 'W':  /* Window mode */
                        window = true;
                        break;

                    case 'h':  /* Help */
                        SystemConsole.Show();
                        ShowHelp();
                        // Returning false after the help text makes Main log the fatal message and
                        // skip reading the status.
                        return false;

                    default:
                        SystemConsole.Show();
                        Console.WriteLine("Syntax error. Try {0} --help for help.", exeName);
                        return false;
                }
            }

            // Console output is only written outside window mode, so the console is shown here for
            // that case.
            if (!window)
            {
                SystemConsole.Show();
            }

            return true;
        }
    }
}
