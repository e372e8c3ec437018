/*
 * Entry point for the service executable. It parses the command line into one action plus options
 * and, if asked, relaunches itself elevated. It then loads the stored configuration to open file
 * and syslog logging, and runs the chosen action. Actions print status or config, clear or
 * initialise the config, run the core in a console, or install, uninstall, start and stop the
 * Windows service through the service manager. With no action the process runs as the service
 * itself. ParseArgs stores its results in static fields that Main reads afterwards, so parsing
 * must come first.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.ServiceProcess;

using CompanionService.Config;
using CompanionService.Status;

using SpringCard.LibCs;
using SpringCard.LibCs.Windows;

namespace CompanionService
{
    class Program
    {
        /// <summary>
        /// The four service actions must stay last and contiguous, from ServiceInstall to
        /// ServiceStop, because Main checks for admin rights with a range test on this order.
        /// </summary>
        private enum Mode
        {
            /// <summary>
            /// None means no action was given; Main then runs as the service.
            /// </summary>
            None,
            ShowStatus,
            ReadConfig,
            ClearConfig,
            InitConfig,
            RunConsole,
            ServiceInstall,
            ServiceUninstall,
            ServiceStart,
            ServiceStop,
        }

        /// <summary>
        /// Set once by ParseArgs; a second action on the command line is a syntax error.
        /// </summary>
        private static Mode mode = Mode.None;
        private static bool elevate = false;
        /// <summary>
        /// Set by --pause; Main clears it after a service run.
        /// </summary>
        private static bool pause = false;
        /// <summary>
        /// Only read by the init action; holds the integer given to --init, cast to the flavour
        /// enum.
        /// </summary>
        private static CompanionServiceConfig.EInstallFlavour setFlavour = CompanionServiceConfig.EInstallFlavour.Unknown;
        /// <summary>
        /// Created in Main after the elevation step and shared by every action, including the core
        /// built for console or service runs.
        /// </summary>
        private static CompanionServiceConfig serviceConfig;

        static void Main(string[] args)
        {
            // A help request also returns false here, so it ends the process after the fatal log
            // line.
            if (!ParseArgs(args))
            {
                Logger.Fatal("Invalid parameters, exiting");
                PauseIfRequested();
                return;
            }

            // Elevation if requested
            if (elevate)
            {
                Logger.Trace("Elevation is required...");

                // Arguments holding a space are wrapped in double quotes, so a b is passed on as
                // "a b"; other arguments go unchanged.
                string[] elevated_args = new string[args.Length];
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i].Contains(" "))
                        elevated_args[i] = String.Format("\"{0}\"", args[i]);
                    else
                        elevated_args[i] = args[i];
                }

                bool elevated;
                // A false result ends this process either way; the out flag only picks between the
                // success and the failure message. On true, execution carries on here.
                if (!Uac.RunElevated(elevated_args, out elevated))
                {
                    if (elevated)
                        Logger.Info("Elevation OK, exiting caller process");
                    else
                        Logger.Fatal("Elevation failed, exiting");
                    PauseIfRequested();
                    return;
                }
            }

            // Load config 
            serviceConfig = new CompanionServiceConfig();

            // A level of zero or less turns file logging off.
            if (serviceConfig.LogFileLevel > 0)
            {
                try
                {
                    // A failure to create the directory is ignored, and opening the log file is
                    // still tried.
                    Directory.CreateDirectory(serviceConfig.LogDirectory);
                }
                catch
                {
                }
                Logger.OpenLogFile(
                    Logger.IntToLevel(serviceConfig.LogFileLevel),
                    Path.Combine(serviceConfig.LogDirectory, serviceConfig.LogFileName),
                    serviceConfig.LogFileDate,
                    serviceConfig.LogFilePurge
                    );
            }
            // Syslog needs both a positive level and a non-empty server name.
            if (serviceConfig.SysLogLevel > 0 && !String.IsNullOrEmpty(serviceConfig.SysLogServer))
            {
                Logger.OpenSysLog(
                    Logger.IntToLevel(serviceConfig.SysLogLevel),
                    serviceConfig.SysLogServer
                    );
            }

            // Install, uninstall, start and stop need admin rights; without them the action is
            // skipped with a message. All other actions run for any user.
            if (mode >= Mode.ServiceInstall && mode <= Mode.ServiceStop && !new Uac().IsRunAsAdmin())
            {
                Console.WriteLine("This action must be performed with administrative priviledges.");
            }
            else
            {
                switch (mode)
                {
                    case Mode.ShowStatus:
                        {
                            CompanionServiceBackgroundStatus status = new CompanionServiceBackgroundStatus();
                            // GetServiceStatus writes straight into the status object's public
                            // fields.
                            GetServiceStatus(out status.Installed, out status.Running);
                            status.Version = GetServiceVersion();
                            Console.WriteLine(status.ToString());
                        }
                        break;

                    case Mode.ReadConfig:
                        Console.WriteLine(serviceConfig.ToString());
                        break;

                    case Mode.ClearConfig:
                        if (serviceConfig.EraseAll())
                            Console.WriteLine("OK");
                        else
                            Console.WriteLine("Failed");
                        break;

                    case Mode.InitConfig:
                        Logger.Trace("Setting the flavour to {0}", setFlavour);
                        if (serviceConfig.Init(setFlavour))
                        {
                            Console.WriteLine("OK");
                            Logger.Trace("UniqueId={0}", serviceConfig.UniqueId);
                        }
                        else
                            Console.WriteLine("Failed");
                        break;

                    case Mode.RunConsole:
                        RunConsole();
                        break;

                    case Mode.ServiceInstall:
                        InstallService();
                        break;

                    case Mode.ServiceUninstall:
                        UninstallService();
                        break;

                    case Mode.ServiceStart:
                        StartService();
                        break;

                    case Mode.ServiceStop:
                        StopService();
                        break;

                    // Reached with Mode.None, i.e. when no action was given: the process runs as
                    // the service. pause is cleared so a service run never blocks waiting for a
                    // key.
                    default:
                        RunService();
                        pause = false;
                        break;
                }
            }

            // Reached after every action except a console run that started, since RunConsole then
            // ends the process itself.
            PauseIfRequested();
        }

        /// <summary>
        /// Waits for a key only when --pause was given.
        /// </summary>
        private static void PauseIfRequested()
        {
            if (pause)
            {
                Console.WriteLine("Hit any key to exit.");
                Console.ReadKey();
            }
        }

        #region Tools called from command line

        private static void ShowHelp()
        {
            Console.WriteLine("Usage: {0} [action] [options]", "ElnoBex.exe");
            Console.WriteLine("\taction could be either:");
            Console.WriteLine("\t\t--status          Show service status");
            Console.WriteLine("\t\t--config          Show service config");
            Console.WriteLine("\t\t--console         Execute in console mode");
            Console.WriteLine("\t\t--install         Install the service");
            Console.WriteLine("\t\t--uninstall       Uninstall the service");
            Console.WriteLine("\t\t--start           Start the service (must have been installed first)");
            Console.WriteLine("\t\t--stop            Stop the service");
            Console.WriteLine("\toptions:");
            Console.WriteLine("\t\t--elevate         User->Admin elevation");
            Console.WriteLine("\t\t--verbose [level]");
        }

        /// <summary>
        /// Returns true when every option was understood and at most one action was given. Each
        /// action case rejects a second action, while --verbose, --elevate and --pause may be
        /// combined with any action. On an error the usage hint is printed and false is returned.
        /// </summary>
        private static bool ParseArgs(string[] args)
        {
            List<LongOpt> opts = new List<LongOpt>();

            opts.Add(new LongOpt("status", Argument.No, null, 's'));
            opts.Add(new LongOpt("config", Argument.No, null, 'C'));

            opts.Add(new LongOpt("init", Argument.Required, null, 'F'));
            opts.Add(new LongOpt("cleanup", Argument.No, null, '0'));

            opts.Add(new LongOpt("console", Argument.No, null, 'c'));
            opts.Add(new LongOpt("install", Argument.No, null, 'i'));
            opts.Add(new LongOpt("uninstall", Argument.No, null, 'u'));
            opts.Add(new LongOpt("start", Argument.No, null, 'r'));
            opts.Add(new LongOpt("stop", Argument.No, null, 'p'));

            opts.Add(new LongOpt("verbose", Argument.Optional, null, 'v'));
            opts.Add(new LongOpt("elevate", Argument.No, null, 'E'));
            opts.Add(new LongOpt("pause", Argument.No, null, 'w'));

            opts.Add(new LongOpt("help", Argument.No, null, 'h'));

            // The short option string mirrors the long options: a letter followed by one colon
            // takes a required argument, and two colons an optional one, as v does for --verbose.
            Getopt getopt = new Getopt("ElnoBex.exe", args, "RW:s0CF:ciurpv::Ewh", opts.ToArray());

            getopt.Opterr = true;

            int c;

            while ((c = getopt.getopt()) != -1)
            {
                String optarg = getopt.Optarg;
                // An argument that arrives as =3 is reduced to 3 before use.
                if (optarg != null && optarg.StartsWith("="))
                    optarg = optarg.Substring(1);

                switch (c)
                {
                    case 's':
                        if (mode != Mode.None)
                            goto error;
                        mode = Mode.ShowStatus;
                        break;

                    case 'C':
                        if (mode != Mode.None)
                            goto error;
                        mode = Mode.ReadConfig;
                        break;
                    case '0':
                        if (mode != Mode.None)
                            goto error;
                        mode = Mode.ClearConfig;
                        break;
                    case 'F':
                        if (mode != Mode.None)
                            goto error;
                        mode = Mode.InitConfig;
                        try
                        {
                            // Any value int.Parse rejects, such as text or a number beyond int
                            // range, prints Unsupported flavour and becomes a syntax error.
                            setFlavour = (CompanionServiceConfig.EInstallFlavour)int.Parse(optarg);
                        } catch
                        {
                            Console.WriteLine("Unsupported flavour");
                            goto error;
                        }
                        break;

                    case 'c':
                        if (mode != Mode.None)
                            goto error;
                        mode = Mode.RunConsole;
                        break;
                    case 'i':
                        if (mode != Mode.None)
                            goto error;
                        mode = Mode.ServiceInstall;
                        break;
                    case 'u':
                        if (mode != Mode.None)
                            goto error;
                        mode = Mode.ServiceUninstall;
                        break;
                    case 'r':
                        if (mode != Mode.None)
                            goto error;
                        mode = Mode.ServiceStart;
                        break;
                    case 'p':
                        if (mode != Mode.None)
                            goto error;
                        mode = Mode.ServiceStop;
                        break;

                    case 'v':
                        // A given level is converted from its name; a bare --verbose sets trace
                        // level.
                        if (optarg != null)
                        {
                            Logger.ConsoleLevel = Logger.StringToLevel(optarg);
                            Logger.Trace("Verbose mode (level {0})", Logger.ConsoleLevel);
                        }
                        else
                        {
                            Logger.ConsoleLevel = Logger.Level.Trace;
                            Logger.Trace("Verbose mode");
                        }
                        break;

                    case 'E':
                        elevate = true;
                        break;
                    case 'w':
                        pause = true;
                        break;

                    // Numeric codes 1, 2 and 3 open syslog at the server given, open a trace log
                    // file at the path given, or set both file and syslog levels from one level
                    // name.
                    case 1:
                        Logger.OpenSysLog(Logger.Level.Trace, optarg);
                        break;

                    case 2:
                        Logger.OpenLogFile(Logger.Level.Trace, optarg);
                        break;

                    case 3:
                        Logger.FileLogLevel = Logger.StringToLevel(optarg);
                        Logger.SyslogLogLevel = Logger.StringToLevel(optarg);
                        break;

                    case 'h':
                        ShowHelp();
                        // Help counts as a failed parse, so Main performs no action.
                        return false;

                    default:
                        goto error;
                }
            }

            return true;

        error:
            Console.WriteLine("Syntax error. Try {0} --help for help.", "ElnoBex.exe");
            return false;
        }

        /// <summary>
        /// Builds a core over the shared config, starts it under ServiceConsole and waits for a
        /// key. After a key press it asks for a stop and then ends the process with
        /// Environment.Exit(0), so Main's pause step is not reached. If the start fails, it only
        /// prints a message and returns to Main.
        /// </summary>
        private static void RunConsole()
        {
            Console.WriteLine("Launching VeldaNix Companion Service as console");

            ServiceConsole serviceConsole = new ServiceConsole(
                new CompanionServiceCore(true, serviceConfig)
                );
            bool error = !serviceConsole.Start();
            if (!error)
            {
                Console.WriteLine("VeldaNix Companion Service is running, hit any key to stop");
                Console.ReadKey();

                serviceConsole.StopRequest();
                Environment.Exit(0);
            }
            else
            {
                Console.WriteLine("Failed to start VeldaNix Companion Service");
            }
        }

        /// <summary>
        /// ServiceBase.Run blocks while the service manager drives the ElnoBex instance through
        /// OnStart and OnStop, and returns only after the service stops. Logs also go to the
        /// Application event log under the service name.
        /// </summary>
        private static void RunService()
        {
            Logger.OpenEventLog(Logger.Level.Trace, "Application", ElnoBex.ServiceName);

            Logger.Info("Creating service core");
            CompanionServiceCore serviceCore = new CompanionServiceCore(true, serviceConfig);

            Logger.Info("Creating service instance");
            ServiceBase.Run(new ElnoBex(serviceCore));

            Logger.Info("Done with the service instance");
        }

        #endregion

        #region Service management

        private static void InstallService()
        {
            try
            {
                Console.WriteLine("Installing the service...");
                // Records the all-users-with-service flavour in the config before the service is
                // registered.
                serviceConfig.InstallFlavour = CompanionServiceConfig.EInstallFlavour.AllUsersWithService;
                // InstallHelper runs the installers in this assembly that are marked
                // RunInstaller(true), including ProjectInstaller. Any failure arrives as an
                // exception and its message is printed.
                ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
                Console.WriteLine("Success!");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to install the service");
                Console.WriteLine("\t{0}", ex.Message);
            }
        }

        private static void UninstallService()
        {
            try
            {
                Console.WriteLine("Uninstalling the service...");
                // The /u switch runs the same installers in uninstall mode.
                ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                Console.WriteLine("Success!");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to uninstall the service");
                Console.WriteLine("\t{0}", ex.Message);
            }
        }

        private static void StartService()
        {
            try
            {
                Console.WriteLine("Starting the service...");
                ServiceController ctrl = new ServiceController(ElnoBex.ServiceName);
                // Waits up to ControlTimeout, 5000 ms. If the service is not Running by then,
                // WaitForStatus throws and the failure message is shown.
                TimeSpan timeout = TimeSpan.FromMilliseconds(ElnoBex.ControlTimeout);
                ctrl.Start();
                ctrl.WaitForStatus(ServiceControllerStatus.Running, timeout);
                Console.WriteLine("Success!");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to start the service");
                Console.WriteLine("\t{0}", ex.Message);
            }
        }

        private static void StopService()
        {
            try
            {
                Console.WriteLine("Stopping the service...");
                ServiceController ctrl = new ServiceController(ElnoBex.ServiceName);
                // Same limit as for starting; a service that has not reached Stopped within 5000
                // ms is reported as a failed stop.
                TimeSpan timeout = TimeSpan.FromMilliseconds(ElnoBex.ControlTimeout);
                ctrl.Stop();
                ctrl.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                Console.WriteLine("Success!");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to stop the service");
                Console.WriteLine("\t{0}", ex.Message);
            }
        }

        /// <summary>
        /// Both outputs stay false when no service with ElnoBex.ServiceName exists, or when the
        /// list throws NotImplementedException; other exceptions reach the caller. The name match
        /// is exact and case-sensitive.
        /// </summary>
        private static void GetServiceStatus(out bool IsInstalled, out bool IsRunning)
        {
            IsInstalled = false;
            IsRunning = false;
            try
            {
            foreach (ServiceController s in ServiceController.GetServices())
            {
                if (s.ServiceName.Equals(ElnoBex.ServiceName))
                {
                    IsInstalled = true;
                    IsRunning = s.Status == ServiceControllerStatus.Running;
                    break;
                }
            }
            }
            catch (NotImplementedException)
            {
                // No service control manager to ask (Mono off Windows)
            }
        }

        private static string GetServiceVersion()
        {
            return AppInfo.Version;
        }

        #endregion
    }
}
