/*
 * Runs a tray application and its command-line maintenance actions. ParseArgs turns the arguments
 * into one Mode plus a set of static flags, and SetLanguage then picks the UI culture. Main checks
 * the mode against the installed flavour and against administrative rights, and may request
 * elevation. For tray modes it runs an update check before dispatching to one action: the options
 * form, autorun registration, config read/clear/init, stopping other instances, or running the
 * tray. RunTray and StopTray work together through a named mutex and a named manual-reset event:
 * the tray waits on the event, and a later --stop invocation sets it.
 */
using CompanionService;
using CompanionService.Config;
using CompanionService.Library;
using SpringCard.LibCs;
using SpringCard.LibCs.Windows;
using SpringCard.LibCs.Windows.Forms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace CompanionServiceTray
{
    public static class Program
    {
        /// <summary>
        /// Set only by --lang; when it stays null or empty, SetLanguage derives it from the current
        /// culture.
        /// </summary>
        private static string lang = null;
        /// <summary>
        /// The single action selected for this run. ParseArgs rejects a second action option, and
        /// turns None into Tray when no action option was given.
        /// </summary>
        private enum Mode
        {
            None,
            ReadConfig,
            ClearConfig,
            InitConfig,
            Options,
            OptionsGlobal,
            Install,
            InstallGlobal,
            Uninstall,
            UninstallGlobal,
            Tray,
            TrayGlobal,
            Stop
        };
        private static Mode mode = Mode.None;
        /// <summary>
        /// Filled in Main from Uac after the optional elevation step, then passed to the options
        /// and tray forms.
        /// </summary>
        private static bool admin = false;
        /// <summary>
        /// Set by --elevate; makes Main call Uac.RunElevated before the admin check.
        /// </summary>
        private static bool elevate = false;
        /// <summary>
        /// Set by --pause; makes every exit path of Main wait for a key press before returning.
        /// </summary>
        private static bool keep_console = false;
        /// <summary>
        /// Set by --no-update; skips the version check that otherwise runs before the tray starts.
        /// </summary>
        private static bool no_update = false;
        /// <summary>
        /// Delay in seconds from --autostop, passed to the tray form; it stays 0 when the option is
        /// absent, and int.TryParse also writes 0 when the text is not a number.
        /// </summary>
        private static int autokill = 0;
        /// <summary>
        /// Only used in InitConfig mode; holds the integer given to --init, cast to the enum
        /// without a range check.
        /// </summary>
        private static CompanionServiceConfig.EInstallFlavour setFlavour = CompanionServiceConfig.EInstallFlavour.Unknown;
        /// <summary>
        /// Public, unlike the other flags, and set from --no-splash, --no-exit-menu and
        /// --no-exit-confirm respectively.
        /// </summary>
        public static bool no_splash = false;
        public static bool no_exit_menu = false;
        public static bool no_exit_confirm = false;

        /// <summary>
        /// Shared between a running tray and later invocations: the mutex name drives the
        /// single-instance check in RunTray, and the event name lets StopTray ask running trays to
        /// exit.
        /// </summary>
        private const string MutexName = "BelmeRoRunning";
        private const string EventName = "BelmeRoExit";

        [STAThread]
        private static void Main(string[] args)
        {
            // ParseArgs also returns false after printing --help, so a help request ends the
            // program here as well.
            if (!ParseArgs(args))
            {
                Logger.Fatal("Invalid parameters, exiting");
                goto exit;
            }

            // Must follow ParseArgs because --lang fills the field that SetLanguage reads.
            SetLanguage();

            // Loaded once and reused both for the flavour checks below and for the ReadConfig,
            // ClearConfig and InitConfig actions.
            CompanionServiceConfig cfg = new CompanionServiceConfig();
            // SingleUser installs reject every global action, and AllUsersWithService installs
            // reject only global install/uninstall, so OptionsGlobal still passes there. Other
            // flavours add no restriction at this step.
            switch (cfg.InstallFlavour)
            {
                case CompanionServiceConfig.EInstallFlavour.SingleUser:
                    switch (mode)
                    {
                        case Mode.OptionsGlobal:
                        case Mode.InstallGlobal:
                        case Mode.UninstallGlobal:
                            Console.WriteLine("Global options are not enabled for this installation is not global.");
                            goto exit;
                    };
                    break;
                case CompanionServiceConfig.EInstallFlavour.AllUsersWithService:
                    switch (mode)
                    {
                        case Mode.InstallGlobal:
                        case Mode.UninstallGlobal:
                            Console.WriteLine("Tray install/uninstall is not enabled for this installation uses the service.");
                            goto exit;
                    };
                    break;
            };

            // On success, execution continues in this process below; on failure, nothing else
            // runs.
            if (elevate)
            {
                if (!Uac.RunElevated(args, false, true))
                {
                    Logger.Fatal("Elevation failed, exiting");
                    goto exit;
                }
                else
                {
                    Logger.Trace("Elevation passed");
                };
            };

            // Checked after elevation, so a process started with --elevate is judged by its real
            // rights.
            Uac uac = new Uac();
            admin = uac.IsRunAsAdmin();
            switch (mode)
            {
                // Global options, install and uninstall need admin rights whatever the flavour.
                case Mode.OptionsGlobal:
                case Mode.InstallGlobal:
                case Mode.UninstallGlobal:
                    if (!admin)
                    {
                        Console.WriteLine("Global changes must be performed with administrative priviledges.");
                        goto exit;
                    }
                    break;
                case Mode.InitConfig:
                    // Flavours ordered after SingleUser in the enum need administrative rights, so this
                    // depends on the declaration order of EInstallFlavour. Unknown, Portable and SingleUser may be
                    // set by a normal user.
                    if (setFlavour > CompanionServiceConfig.EInstallFlavour.SingleUser && !admin)
                    {
                        Console.WriteLine("Global changes must be performed with administrative priviledges.");
                        goto exit;
                    }
                    break;
            };

            // From here on, relative paths used by any action resolve against the application's
            // base directory instead of the directory it was launched from.
            Directory.SetCurrentDirectory(AppUtils.BaseDirectory);

            // Only tray launches check for updates, so command-line actions never prompt or
            // download.
            if ((mode == Mode.Tray) || (mode == Mode.TrayGlobal))
            {
                if (!no_update)
                {
                    CompanionServiceUpdater check = new CompanionServiceUpdater();
                    // The global tray reads its interval, last-check time and auto-update setting
                    // from the all-users configuration.
                    CompanionServiceTrayConfig cfg_tray = new CompanionServiceTrayConfig(mode == Mode.TrayGlobal);

                    // ShouldCheck decides from the configured interval and the time of the last
                    // successful check, so most launches skip the network call.
                    if (check.ShouldCheck(cfg_tray.VersionCheckInterval, cfg_tray.VersionCheckLast))
                    {
                        string fullVersion = ModuleInfo.FullVersion;

                        Logger.Trace("Updater: current version={0}", fullVersion);

                        string availableVersion;
                        string DownloadUrl;

                        // VersionCheckLast is written only when Check succeeds, so a failed check
                        // is retried at the next launch.
                        if (check.Check(out availableVersion, out DownloadUrl))
                        {
                            cfg_tray.VersionCheckLast = DateTime.Now;

                            AppInfo.VersionDelta delta = AppInfo.CompareVersions(fullVersion, availableVersion);
                            Logger.Trace("Updater: version delta={0}", delta);

                            // This relies on the VersionDelta order: values above Identical mean
                            // the online version is newer, and values below it mean the running
                            // version is newer.
                            if (delta > AppInfo.VersionDelta.Identical)
                            {
                                bool doUpdate = false;

                                // With AutoUpdate on, the prompt is skipped and the update starts
                                // at once.
                                if (cfg_tray.AutoUpdate)
                                    doUpdate = true;
                                else
                                {
                                    string message = "";
                                    message += T._("A new version of the application is available. Do you want to install it now?");
                                    message += "\n";
                                    message += "\n";
                                    message += T._("Current version: {0}", fullVersion);
                                    message += "\n";
                                    message += T._("Available version: {0}", availableVersion);
                                    if (MessageBox.Show(message, AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
                                        doUpdate = true;
                                };
                                if (doUpdate)
                                {
                                    Logger.Info("Updater: updating the application");
                                    // Falls back to a URL built from the available version when
                                    // Check supplied none.
                                    if (string.IsNullOrEmpty(DownloadUrl))
                                        DownloadUrl = check.GetDownloadUrl(availableVersion);
                                    // On success the process ends at once with code 0, so the tray
                                    // never starts; on failure the user is warned and the tray
                                    // starts on the current version.
                                    if (check.Start(DownloadUrl, null))
                                    {
                                        Environment.Exit(0);
                                        return;
                                    }
                                    else
                                    {
                                        Logger.Error("Failed to update the application");
                                        MessageBox.Show(T._("A new version of the application is available, but the automatic installation has failed. Please download and install the new version manually."), AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    };
                                }
                                else
                                    Logger.Info("Updater: user doesn't want to update the application");
                            }
                            else if (delta == AppInfo.VersionDelta.Identical)
                                Logger.Info("Updater: we are up to date");
                            else
                                Logger.Info("Updater: running version is newer that online version!");
                        };
                    };
                };
            };

            // The default branch covers Tray, the value ParseArgs puts in place of None.
            switch (mode)
            {
                case Mode.Options:
                    Logger.Trace("Opening configuration form (current user)");
                    RunOptions(false);
                    break;

                case Mode.OptionsGlobal:
                    Logger.Trace("Opening configuration form (all users)");
                    RunOptions(true);
                    break;

                case Mode.Install:
                    Logger.Trace("Enabling autorun");
                    InstallTray(false);
                    break;

                case Mode.InstallGlobal:
                    Logger.Trace("Enabling autorun for all users");
                    InstallTray(true);
                    break;

                case Mode.Uninstall:
                    Logger.Trace("Disabling autorun");
                    UninstallTray(false);
                    break;

                case Mode.UninstallGlobal:
                    Logger.Trace("Disabling autorun for all users");
                    UninstallTray(true);
                    break;
                
                case Mode.ReadConfig:
                    Console.WriteLine(cfg.ToString());
                    break;

                case Mode.ClearConfig:
                    // EraseAll reports success as a bool, printed as OK or Failed for scripts
                    // reading the console.
                    if (cfg.EraseAll())
                        Console.WriteLine("OK");
                    else
                        Console.WriteLine("Failed");
                    break;

                case Mode.InitConfig:
                    Logger.Trace("Setting the flavour to {0}", setFlavour);
                    // The admin requirement for flavours above SingleUser was already enforced
                    // earlier in Main.
                    if (cfg.Init(setFlavour))
                    {
                        Console.WriteLine("OK");
                        Logger.Trace("UniqueId={0}", cfg.UniqueId);
                    }
                    else
                        Console.WriteLine("Failed");
                    break;

                case Mode.Stop:
                    Logger.Trace("Stopping the tray");
                    // StopTray acts on other processes only, and this process ends after it
                    // returns.
                    StopTray();
                    break;

                case Mode.TrayGlobal:
                    Logger.Trace("Starting the tray (from global autorun)");
                    RunTray(true);
                    break;

                default:
                    Logger.Trace("Starting the tray");
                    RunTray(false);
                    break;
            }

            Logger.Trace("Done");

// Every early failure jumps here, so --pause still holds the console open after an error.
exit:
            if (keep_console)
            {
                Console.WriteLine("Hit any key to exit.");
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Application.Run blocks until the options form closes, then Main continues to its exit
        /// path.
        /// </summary>
        private static void RunOptions(bool global)
        {
            Logger.Trace("Launching SpringCard Companion Options");
            Application.Run(new CompanionServiceOptionsForm(admin, global));
            Logger.Trace("SpringCard Companion Options exited");
        }

        /// <summary>
        /// Runs the tray message loop until the form closes. Only one tray may hold the named
        /// mutex.
        /// </summary>
        private static void RunTray(bool global)
        {
            // Checked twice with a 100 ms pause, so an instance that is just exiting can free the
            // mutex. If the second check still fails, the earlier instance is brought forward and
            // this one returns.
            if (!AppUtils.IsSingleInstance(MutexName))
            {
                Thread.Sleep(100);
                if (!AppUtils.IsSingleInstance(MutexName))
                {
                    Logger.Fatal("Another instance of the SpringCard Companion Service tray is already running");
                    AppUtils.RestorePreviousInstance();
                    return;
                }
            };

            // Creates the named event, or opens it if it already exists. Reset clears any signal
            // left from an earlier --stop, which would otherwise make the new tray exit as soon as
            // it waits on the event.
            EventWaitHandle exitEvent = new EventWaitHandle(false, EventResetMode.ManualReset, EventName);
            exitEvent.Reset();

            // Both calls have to come before the first window is created;
            // SetCompatibleTextRenderingDefault throws if any window already exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Logger.Trace("Launching SpringCard Companion Service tray");
            // The form receives the exit event and the autostop delay, and Application.Run blocks
            // until it closes.
            Application.Run(new CompanionServiceTrayForm(admin, global, exitEvent, autokill));
            Logger.Trace("SpringCard Companion Service tray has exited");
        }

        /// <summary>
        /// Counts other processes with this executable's name, signals the shared exit event, then
        /// polls until they are gone and kills any that remain.
        /// </summary>
        private static void StopTray()
        {
            string me = "BelmeRo.exe";
            int found = 0;
            int retries = 20;

            // The current process has the same name, so its Id is excluded from every count and
            // from the kill loop.
            Process current = Process.GetCurrentProcess();

            Process[] otherInstances = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(me));
            foreach (Process process in otherInstances)
            {
                if (process.Id != current.Id)
                    found++;
            };

            Console.WriteLine("Stopping {0} instance(s)", found);

            EventWaitHandle exitEvent;
            // TryOpenExisting returns false when no tray has created the event; then nothing is
            // signalled, and any same-named processes are waited for and later killed.
            if (EventWaitHandle.TryOpenExisting(EventName, out exitEvent))
            {
                exitEvent.Set();
                exitEvent.Close();
            };

            // retries starts at 20 and is decremented before each wait, so at most 19 waits of 500
            // ms run, about 9.5 seconds. The loop ends early once the count of other instances
            // drops to 0.
            while (found > 0)
            {
                if (--retries <= 0)
                    break;

                Thread.Sleep(500);
                otherInstances = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(me));
                found = 0;
                foreach (Process process in otherInstances)
                {
                    if (process.Id != current.Id)
                        found++;
                };
            };

            if (found > 0)
            {
                Console.WriteLine("Killing {0} instance(s) that did not stop", found);
                // The process list is fetched again so that only processes still running at this
                // point are killed.
                otherInstances = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(me));
                foreach (Process process in otherInstances)
                {
                    if (process.Id != current.Id)
                        process.Kill();
                }
            }

            Console.WriteLine("Done.");
        }

        /// <summary>
        /// A global registration adds the --global argument, so the autostarted instance runs in
        /// TrayGlobal mode and reads the all-users settings. A current-user registration passes no
        /// argument and starts in plain Tray mode.
        /// </summary>
        private static void InstallTray(bool globals)
        {
            if (globals)
                AppUtils.RegisterForAutoStart("--global", true);
            else
                AppUtils.RegisterForAutoStart(false);
        }

        /// <summary>
        /// The same flag chooses which autostart registration is removed, all-users or current
        /// user.
        /// </summary>
        private static void UninstallTray(bool globals)
        {
            AppUtils.UnregisterForAutoStart(globals);
        }

        private static void ShowHelp()
        {
            Console.WriteLine("Usage: {0} [action] [options]", "BelmeRo.exe");
            Console.WriteLine("\taction could be either:");
            Console.WriteLine("\t\t--install            Register the app. for auto-start (current user)");
            Console.WriteLine("\t\t--install-global     Register the app. for auto-start (all users)");
            Console.WriteLine("\t\t--uninstall          Unregister the app. from auto-start (current user)");
            Console.WriteLine("\t\t--uninstall-global   Unregister the app. from auto-start (all users)");
            Console.WriteLine("\t\t--stop               Close the app.");
            Console.WriteLine("\t\t--options            Edit the configuration (current user)");
            Console.WriteLine("\t\t--options-global     Edit the configuration (all user)");
            Console.WriteLine("\toptions:");
            Console.WriteLine("\t\t--global             Run as tray, launched from HKLM not HKCU");
            Console.WriteLine("\t\t--elevate            User->Admin elevation");
            Console.WriteLine("\t\t--no-splash          Disable the splash screen");
            Console.WriteLine("\t\t--no-exit-menu       Disable the Exit entry in the menu");
            Console.WriteLine("\t\t--no-exit-confirm    Disable the confirmation prompt when exiting");
            Console.WriteLine("\t\t--autostop <delay>   Stop the program after specified delay (in seconds)");
            Console.WriteLine("\t\t--verbose [level]    Enable trace/debug output");
            Console.WriteLine("\t\t--console            Show the diagnostic console");
            Console.WriteLine("\t\t--pause              Keep the console open after exiting");
        }

        /// <summary>
        /// Parses getopt-style arguments into the static fields. Returns true when parsing
        /// succeeds; returns false after --help, on an unknown option, or when a second action is
        /// given, where "--install --stop" fails because mode is no longer None.
        /// </summary>
        private static bool ParseArgs(string[] args)
        {
            int c;
            List<LongOpt> longopts = new List<LongOpt>();

            // Each long option maps to the code of a short option, so alternative spellings such
            // as options, option-global and options-globals share a single switch case.
            longopts.Add(new LongOpt("config", Argument.No, null, (int)'C'));
            longopts.Add(new LongOpt("init", Argument.Required, null, (int)'F'));
            longopts.Add(new LongOpt("cleanup", Argument.No, null, (int)'0'));

            longopts.Add(new LongOpt("global", Argument.No, null, (int)'g'));
            longopts.Add(new LongOpt("globals", Argument.No, null, (int)'g'));

            longopts.Add(new LongOpt("option", Argument.No, null, (int)'o'));
            longopts.Add(new LongOpt("options", Argument.No, null, (int)'o'));

            longopts.Add(new LongOpt("option-global", Argument.No, null, (int)'O'));
            longopts.Add(new LongOpt("option-globals", Argument.No, null, (int)'O'));
            longopts.Add(new LongOpt("options-global", Argument.No, null, (int)'O'));
            longopts.Add(new LongOpt("options-globals", Argument.No, null, (int)'O'));

            longopts.Add(new LongOpt("install", Argument.No, null, (int)'i'));
            longopts.Add(new LongOpt("install-global", Argument.No, null, (int)'I'));
            longopts.Add(new LongOpt("install-globals", Argument.No, null, (int)'I'));
            longopts.Add(new LongOpt("uninstall", Argument.No, null, (int)'u'));
            longopts.Add(new LongOpt("uninstall-global", Argument.No, null, (int)'U'));
            longopts.Add(new LongOpt("uninstall-globals", Argument.No, null, (int)'U'));
            longopts.Add(new LongOpt("init", Argument.Required, null, (int)'F'));
            longopts.Add(new LongOpt("stop", Argument.No, null, (int)'p'));

            longopts.Add(new LongOpt("elevate", Argument.No, null, (int)'e'));

            longopts.Add(new LongOpt("no-update", Argument.No, null, (int)'Z'));

            longopts.Add(new LongOpt("no-splash", Argument.No, null, (int)'Q'));
            longopts.Add(new LongOpt("no-exit-menu", Argument.No, null, (int)'X'));
            longopts.Add(new LongOpt("no-exit-confirm", Argument.No, null, (int)'Y'));

            longopts.Add(new LongOpt("autostop", Argument.Required, null, (int)'K'));
            longopts.Add(new LongOpt("verbose", Argument.Optional, null, (int)'v'));
            longopts.Add(new LongOpt("console", Argument.No, null, (int)'c'));
            longopts.Add(new LongOpt("pause", Argument.No, null, (int)'w'));

            longopts.Add(new LongOpt("help", Argument.No, null, (int)'h'));
            longopts.Add(new LongOpt("lang", Argument.Required, null, (int)'l'));

            // In the short-option string a letter followed by ':' needs an argument (F, K, l), and
            // 'v::' takes an optional one. The other letters are plain flags, and G, I, O and U
            // reach the same cases as their long forms.
            Getopt g = new Getopt("BelmeRo.exe", args, "goiuGOIUZ0CF:XYQpK:wv::echl:", longopts.ToArray());
            g.Opterr = true;

            while ((c = g.getopt()) != -1)
            {
                string optarg = g.Optarg;
                // Strips one leading '=' from the argument, so an argument read as "=fr" becomes
                // "fr".
                if (optarg != null && optarg.StartsWith("="))
                    optarg = optarg.Substring(1);

                switch (c)
                {
                    case 'C':
                        if (mode != Mode.None)
                            goto syntaxerr;
                        mode = Mode.ReadConfig;
                        break;

                    case '0':
                        if (mode != Mode.None)
                            goto syntaxerr;
                        mode = Mode.ClearConfig;
                        break;

                    // int.Parse rejects non-numeric text such as "--init x", which is reported as
                    // an unsupported flavour. Any integer passes, so "--init 2" stores flavour
                    // value 2 even when the enum has no such member.
                    case 'F':
                        if (mode != Mode.None)
                            goto syntaxerr;
                        mode = Mode.InitConfig;
                        try
                        {
                            setFlavour = (CompanionServiceConfig.EInstallFlavour) int.Parse(optarg);
                        }
                        catch
                        {
                            Console.WriteLine("Unsupported flavour");
                            goto syntaxerr;
                        }
                        break;

                    // --global marks a tray started from the all-users autorun entry, so it counts
                    // as an action and cannot be combined with another one.
                    case 'g':
                    case 'G':
                        if (mode != Mode.None)
                            goto syntaxerr;
                        mode = Mode.TrayGlobal;
                        break;

                    case 'o':
                        if (mode != Mode.None)
                            goto syntaxerr;
                        mode = Mode.Options;
                        break;

                    case 'i':
                        if (mode != Mode.None)
                            goto syntaxerr;
                        mode = Mode.Install;
                        break;

                    case 'u':
                        if (mode != Mode.None)
                            goto syntaxerr;
                        mode = Mode.Uninstall;
                        break;

                    case 'O':
                        if (mode != Mode.None)
                            goto syntaxerr;
                        mode = Mode.OptionsGlobal;
                        break;

                    case 'I':
                        if (mode != Mode.None)
                            goto syntaxerr;
                        mode = Mode.InstallGlobal;
                        break;

                    case 'U':
                        if (mode != Mode.None)
                            goto syntaxerr;
                        mode = Mode.UninstallGlobal;
                        break;

                    case 'p':
                        if (mode != Mode.None)
                            goto syntaxerr;
                        mode = Mode.Stop;
                        break;

                    case 'Z':
                        no_update = true;
                        break;

                    // An unparsable delay does not raise an error here; autokill silently becomes
                    // 0.
                    case 'K':
                        int.TryParse(optarg, out autokill);
                        break;

                    case 'v':
                        // "--verbose" alone sets the console level to DEBUG, while
                        // "--verbose=level" converts the text through Logger.StringToLevel.
                        if (optarg != null)
                        {
                            Logger.ConsoleLevel = Logger.StringToLevel(optarg);
                            Logger.Trace("Verbose mode (level {0})", Logger.ConsoleLevel);
                        }
                        else
                        {
                            Logger.ConsoleLevel = Logger.Level.DEBUG;
                            Logger.Trace("Verbose mode");
                        };
                        break;

                    case 'e':
                        elevate = true;
                        break;

                    // Shows the console window at once, so later parse messages and traces are
                    // visible.
                    case 'c':
                        SystemConsole.Show();
                        break;

                    case 'w':
                        keep_console = true;
                        break;

                    case 'Q':
                        no_splash = true;
                        break;
                    case 'X':
                        no_exit_menu = true;
                        break;
                    case 'Y':
                        no_exit_confirm = true;
                        break;

                    case 1:
                        Logger.OpenSysLog(Logger.Level.DEBUG, optarg);
                        break;

                    case 2:
                        Logger.OpenLogFile(Logger.Level.DEBUG, optarg);
                        break;

                    case 3:
                        Logger.FileLogLevel = Logger.StringToLevel(optarg);
                        Logger.SyslogLogLevel = Logger.StringToLevel(optarg);
                        break;

                    case 'l':
                        Logger.Trace("lang=" + optarg);
                        lang = optarg;
                        break;

                    // Prints usage and stops parsing; Main then exits without running any action.
                    case 'h':
                        ShowHelp();
                        return false;

                    // Any code without a case, unknown options included, is a syntax error.
                    default:
                        goto syntaxerr;
                };
            };

            // No action option means a normal tray launch for the current user.
            if (mode == Mode.None)
                mode = Mode.Tray;

            // These actions report their result on the console, so the console window is shown for
            // them even without --console.
            switch (mode)
            {
                case Mode.Install:
                case Mode.InstallGlobal:
                case Mode.Uninstall:
                case Mode.UninstallGlobal:
                case Mode.ReadConfig:
                case Mode.ClearConfig:
                case Mode.InitConfig:
                    SystemConsole.Show();
                    break;
            };

            return true;

syntaxerr:
            Console.WriteLine("Syntax error. Try {0} --help for help.", "BelmeRo.exe");
            return false;
        }

        /// <summary>
        /// Sets English as the fallback catalog culture, picks "fr" or "en", applies it to the
        /// current thread's UI culture and then loads the catalogs. For example, culture "fr-CA"
        /// gives fr, "de-DE" gives en, and a neutral culture named just "fr" also gives en because
        /// it lacks the "fr-" prefix.
        /// </summary>
        public static void SetLanguage()
        {
            Translation.DefaultCulture = new System.Globalization.CultureInfo("en");

            if (string.IsNullOrEmpty(lang))
            {
                if (System.Globalization.CultureInfo.CurrentCulture.Name.StartsWith("fr-"))
                    lang = "fr";
                else
                    lang = "en";
            };

            // Any --lang value other than fr or en, such as "it", falls back to en.
            if (lang != "fr" && lang != "en")
                lang = "en";

            Logger.Debug("Selecting language {0}", lang);

            // The culture is set on the thread that later runs the forms, so their text follows
            // it.
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(lang);
            Translation.Culture = Thread.CurrentThread.CurrentUICulture;

            Logger.Debug("Loading translations...");
            // Catalogs load after Translation.Culture is set, so lookups through T._ use the
            // selected language.
            Translation.AddCatalog("SpringCard.LibCs.Windows.Forms");
            Translation.AddCatalog("BelmeRo");
        }
    }
}
