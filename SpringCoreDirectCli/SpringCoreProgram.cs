/*
 * Shared base for command-line tools that find, open and use one device. A derived tool calls
 * StartupCommon, which uses ParseArgs to turn options into protected fields. It then checks for
 * another running instance, enumerates devices or uses a network path, opens one device and
 * optionally authenticates. The tool finishes through CleanupCommon, which closes the device,
 * prints a result line and optional benchmark figures, and ends the process. ParseArgs must run
 * first, because device selection reads the fields it sets (accessMode, listMode, deviceIndex,
 * wildcard, auth flags and key). Static helpers read and write raw, text and PEM files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Text.RegularExpressions;

using SpringCard.LibCs;
using SpringCard.SpringCore.Direct;
using SpringCard.SpringCore.Direct.PCSC;

namespace SpringCoreDirectCli
{
	/// <summary>
	/// Derived tools supply Banner and Usage. They may extend option parsing through the four
	/// virtual hooks that ParseArgs calls.
	/// </summary>
	abstract internal class SpringCoreProgram : CLIProgram
	{
		/// <summary>
		/// Values passed to Environment.Exit through Exit. Zero is success and every failure is
		/// negative, grouped by tens per category.
		/// </summary>
		public enum ExitCode : int
		{
			// No error
			Success = 0,

			// User errors
			BadArguments = -1,
			NotAllowedToRun = -2,

			// Card read errors
			DeviceNotFound = -3,
			DeviceRemoved = -4,
			DeviceOpenFailed = -5,
			DeviceStartFailed = -6,
			DeviceStopFailed = -7,
			DeviceExchangeFailed = -8,
			DeviceSEError = -10,
			DeviceSEAuthFailed = -11,
			DeviceSEOperationFailed = -12,

			// Input/Output Errors
			FileNotFound = -20,
			FileInvalid = -21,
			FileDataError = -22,

			// SAM errors
			SamReaderNotFound = -30,
			SamNotFound = -31,
			SamOperationFailed = -32,

			// Other errors
			UnknownError = -40,
		}

		// ********************************
		// ** COMMON BEHAVIOR OF PROGRAMS	**
		// ********************************

		protected SpringCard.LibCs.Logger logger;
		/// <summary>
		/// Set by --bench. It makes CleanupCommon print elapsed time and the device's session
		/// statistics.
		/// </summary>
		protected bool doBenchmark;
		/// <summary>
		/// Start of the timed span. StartupCommon resets it just before creating the device, so
		/// option parsing and listing are not counted.
		/// </summary>
		private DateTime benchT0;
		/// <summary>
		/// End of the timed span, taken in CleanupCommon after the device is closed.
		/// </summary>
		private DateTime benchT1;
		/// <summary>
		/// Set by --quiet. It suppresses the Success or Failed line printed by CleanupCommon.
		/// </summary>
		protected bool quiet;
		protected bool showDeviceList;
		/// <summary>
		/// Zero-based position in the device list. "--index=*" or "any" stores -2, which makes
		/// CreateAndOpenDevice try each device in turn.
		/// </summary>
		protected int deviceIndex;
		/// <summary>
		/// When non-empty, StartupCommon skips enumeration and opens this path through
		/// NetDirectDevice instead.
		/// </summary>
		protected string deviceNetworkPath;
		/// <summary>
		/// Flags passed to DirectDevice.GetList. --pcsc and --companion replace it, --direct ORs
		/// Direct in, and DetectCompanionService clears whichever mode it rules out.
		/// </summary>
		protected DirectDevice.ListMode listMode = DirectDevice.ListMode.Direct;
		/// <summary>
		/// Opened read-only from configFileName once all options are parsed.
		/// </summary>
		protected CfgFile configFile;
		protected string configFileName = "springcore.cfg";
		protected bool showDeviceDetails;
		/// <summary>
		/// Set by --ignore-companion or --no-service-detect. It skips DetectCompanionService
		/// entirely.
		/// </summary>
		protected bool dontDetectCompanion;
		/// <summary>
		/// When set, StartupCommon returns a device from CreateNoDevice right after parsing and
		/// skips detection, listing and opening.
		/// </summary>
		protected bool dontDetectDevice;
		protected bool authUser;
		protected bool authAdmin;
		protected bool parse_only;
		/// <summary>
		/// Holds the 16-byte key for either -U or -A. One field is enough because ParseArgs rejects
		/// giving both.
		/// </summary>
		protected byte[] authKey;

		/// <summary>
		/// Opened by StartupCommon and closed by CleanupCommon.
		/// </summary>
		protected DirectDevice device;

		/// <summary>
		/// Product-name pattern taken from a non-option argument containing * or ?. When several
		/// such arguments are given, the last one wins.
		/// </summary>
		protected string wildcard;

		/// <summary>
		/// Printed by CleanupCommon on success. Setting it to null prints nothing.
		/// </summary>
		protected string SuccessMessage = "Success";
		/// <summary>
		/// Printed by CleanupCommon on any non-success exit code. Setting it to null prints
		/// nothing.
		/// </summary>
		protected string FailedMessage = "Failed";

		protected SpringCoreProgram() : base()
		{
			// Named after the runtime type, so log lines carry the derived tool's class name.
			logger = new Logger(GetType().FullName);
		}

		abstract protected void Banner();
		abstract protected void Usage();

		protected void DisplayBanner()
		{
			ConsoleColor(System.ConsoleColor.Cyan);
			Banner();
			ConsoleColor();
			Console.WriteLine();
		}

		protected void DisplayVersion()
		{
			ConsoleColor(System.ConsoleColor.White);
			Console.WriteLine(AppInfo.Name + " version " + AppInfo.Version);
			ConsoleColor();
			Console.WriteLine("Build: " + AppInfo.FullVersion + ", using SpringCoreDirect.dll " + SpringCard.SpringCore.Direct.Library.ModuleInfo.FullVersion);
			Console.WriteLine(AppInfo.Copyright);
			Console.WriteLine();
		}

		/// <summary>
		/// Same as DisplayVersion, plus one "name: version" line for each assembly that AppInfo
		/// reports.
		/// </summary>
		protected void DisplayVersions()
		{
			DisplayVersion();
			foreach (var info in AppInfo.GetAssembliesInfo(AppInfo.AssemblyInfoSelect.All))
			{
				Console.WriteLine("{0}: {1}", info.Name, info.Version);	
			}
		}

		protected void DisplayUsage()
		{
			ConsoleTitle("Usage:");
			Usage();
			Console.WriteLine();
		}

		protected void Help()
		{
			DisplayBanner();
			DisplayVersion();
			DisplayUsage();
		}

		/// <summary>
		/// Prints option help shared by all derived tools. includeAuthOptions adds the -U and -A
		/// lines for tools that offer authentication.
		/// </summary>
		protected void Usage_Common(bool includeAuthOptions)
		{ 
			ConsoleTitle("COMMON OPTIONS:");
			Console.WriteLine("  -l --list               List all compliant device(s), then exit");
			Console.WriteLine("  -L --list-details       List all compliant device(s) with details and full path, then exit");
			Console.WriteLine("  -i --index=<INDEX>      Select device by its index (default is 0)");
			Console.WriteLine("  -C --companion[=<URL>]  Connect the devices through SpringCard Companion");
			Console.WriteLine("  -p --pcsc               Connect the devices through PC/SC only");
			Console.WriteLine("  -P --pcsc-all           Same as PC/SC, but don't limit to devices having name=SpringCard");
			Console.WriteLine("  -D --direct             Connect the devices using USB Direct (default unless -C, -p or -P is set)");
			Console.WriteLine("  -N --network=<DEVICE PATH>");
			Console.WriteLine("                          Connect a single device through a network link");
			Console.WriteLine("                          Syntax of DEVICE PATH is:");
			Console.WriteLine("                          [udp|tcp://]<DEVICE ADDRESS OR DNS NAME>[:port]");
			Console.WriteLine("                          Default is udp over port 3978");
			if (includeAuthOptions)
			{
				Console.WriteLine("  -U --auth-user=<KEY>    Get authenticated using the supplied user key");
				Console.WriteLine("  -A --auth-admin=<KEY>   Get authenticated using the supplied admin key");
			}
			Console.WriteLine("  -V --version            Show program version, then exit");
			Console.WriteLine("  -B --banner             Show program banner, then exit");
			Console.WriteLine("  -h --help               Show this help screen");
			Console.WriteLine("  -v --verbose [<LEVEL>]  Control the verbosity of the program and libraries");
			Console.WriteLine("     --verbose-context    Show detailed context in verbose output");
			Console.WriteLine("     --verbose-time       Show execution time in verbose output");
			Console.WriteLine("     --no-verbose-colors  No colors in the verbose output");
			Console.WriteLine("     --no-console-colors  No color highlights in the console");
			Console.WriteLine("     --ignore-companion   Skip verification that SpringCore Companion is not running");
			Console.WriteLine("     --quiet              Suppress most feedback messages");
		}

		protected enum AccessMode
		{
			Direct,
			Companion,
			/// <summary>
			/// Transitional mode, set when --companion is followed by --direct.
			/// DetectCompanionService resolves it to Companion if another instance is running, or
			/// to Direct otherwise.
			/// </summary>
			DirectOrCompanion,
			PcscControl,
			PcscTransmit,
		};

		/// <summary>
		/// Defaults to Direct. The -p, -P, -T, -C and -D options change it, and the result depends
		/// on their order.
		/// </summary>
		protected AccessMode accessMode = AccessMode.Direct;

		/// <summary>
		/// Returns true only when a device is open and any requested authentication succeeded. It
		/// returns false on errors and after informational options such as --help or --list. With
		/// no arguments it fails, unless start_without_arguments allows it, in which case index 0
		/// is used. eventQueue is forwarded to device creation.
		/// </summary>
		protected bool StartupCommon(string[] args, bool start_without_arguments = false, BlockingCollection<DirectDevice.IncomingEvent> eventQueue = null)
		{
			// Both times start equal, so a benchmark printed after an early failure shows almost
			// no elapsed time.
			benchT0 = benchT1 = DateTime.Now;

			UseColors = true;
			// Console logging is off unless --verbose raises it during ParseArgs.
			Logger.ConsoleLevel = Logger.Level.NONE;
			Logger.ConsoleUseColors = true;
			Logger.ConsoleShowContext = false;
			Logger.ConsoleShowTime = false;
			if (args.Length > 0)
			{
				if (!ParseArgs(args))
					return false;
				// Checked only when arguments were given, and before the instance check, so no
				// other process is consulted.
				if (dontDetectDevice)
				{
					device = DirectDevice.CreateNoDevice();
					return true;
				}
			}
			else if (start_without_arguments)
			{
				deviceIndex = 0;
			}
			else
			{
				Console.WriteLine("No action specified");
				Console.WriteLine("Try " + AppInfo.Name + " --help");
				return false;
			}

			logger.trace(AppInfo.Name + " version " + AppInfo.Version);
			logger.trace("Build: " + AppInfo.FullVersion + ", using SpringCoreDirect.dll " + SpringCard.SpringCore.Direct.Library.ModuleInfo.FullVersion);
			logger.trace(AppInfo.Copyright);

			if ((!dontDetectCompanion) && (!DetectCompanionService()))
			{
				return false;
			}

			// Publishes the process id, user and executable path as a small JSON object.
			// Backslashes in the path become forward slashes so the path needs no JSON escaping.
			if (accessMode == AccessMode.Direct)
			{
				string direct_summary = "";
				direct_summary += "{";
				direct_summary += "\"ProcessId\":\"" + Process.GetCurrentProcess().Id.ToString() + "\",";
				direct_summary += "\"ProcessUser\":\"" + Environment.UserDomainName + "/" + Environment.UserName + "\",";
				direct_summary += "\"ProcessBinary\":\"" + Assembly.GetEntryAssembly().Location.Replace('\\','/') + "\"";
				direct_summary += "}";
				SharedStatus.Publish(direct_summary);
			}
			if (string.IsNullOrEmpty(this.deviceNetworkPath) ) { 
				List<string> devices = null;
				// Also returns false after a --list run has printed the devices, so startup stops
				// there.
				if (!GetDeviceListAndCheckIndex(ref devices, ref deviceIndex, showDeviceList, showDeviceDetails))
				{
					return false;
				}
			
				// Timing restarts here, so the benchmark covers opening the device and everything
				// after it.
				benchT0 = DateTime.Now;
				device = CreateAndOpenDevice(devices, deviceIndex, eventQueue);
				if (device == null)
				{
					Console.WriteLine("Try --list option to enumerate all compliant device(s).");
					return false;
				}
			}
			else
			{
				benchT0 = DateTime.Now;
				device = CreateAndOpenNetworkDevice(this.deviceNetworkPath, eventQueue);
				if (device == null)
				{
					Console.WriteLine("Please verify the device's configuration and check that it answers to ping.");
					return false;
				}
			}

			// At most one flag can be true because ParseArgs rejects both. Success therefore comes
			// from a single AuthenticateAES call.
			if (authUser || authAdmin)
			{
				bool success = false;
				if (authUser)
					success = device.AuthenticateAES(DirectDevice.KeySelect.User, authKey);
				if (authAdmin)
					success = device.AuthenticateAES(DirectDevice.KeySelect.Admin, authKey);
				if (!success)
				{
					Console.WriteLine("Authentication failed");
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Called for any option code that the base switch does not handle. Return true to accept
		/// the option, false to make ParseArgs fail with a hint to use --help.
		/// </summary>
		virtual protected bool OnParseArg(int c, string arg)
		{
			return false;
		}

		/// <summary>
		/// Called only when non-option arguments remain after getopt. optind is the index of the
		/// first one in args.
		/// </summary>
		virtual protected bool AfterParseArgs(string[] args, int optind)
		{
			return true;
		}

		/// <summary>
		/// Lets a derived tool add long options. Their codes must be handled in OnParseArg.
		/// </summary>
		virtual protected void OverrideArgsOptions(ref List<LongOpt> options)
		{
		}

		/// <summary>
		/// Lets a derived tool add short option letters. A single colon means the letter needs an
		/// argument, and a double colon means the argument is optional.
		/// </summary>
		virtual protected void OverrideArgsString(ref string optstring)
		{
		}

		protected bool ParseArgs(string[] args)
		{
  //retrives the extra filters from the inputs args 
		    for (int i = 0; i < args.Length; i++) 
        { 
				  if (!args[i].StartsWith("-"))
				  {
            
					// Pattern arguments are removed before getopt sees them, so they never reach
					// AfterParseArgs. Where removes every copy equal to the pattern, not just this
					// one.
					if (args[i].Contains("*") || args[i].Contains("?"))
					{
						wildcard = args[i];
						args = args.Where(o => o != wildcard).ToArray();
						// The next argument has moved into this place, so it is looked at next.
						i--;
					}
				}
			}

			// Several aliases map to the same code. Codes 256 and above stand for long-only
			// options that have no short letter.
			List<LongOpt> options = new List<LongOpt>();

			options.Add(new LongOpt("list", Argument.No, null, 'l'));
			options.Add(new LongOpt("list-det", Argument.No, null, 'L'));
			options.Add(new LongOpt("list-details", Argument.No, null, 'L'));
			options.Add(new LongOpt("list-ext", Argument.No, null, 'L'));
			options.Add(new LongOpt("list-extended", Argument.No, null, 'L'));
			options.Add(new LongOpt("index", Argument.Required, null, 'i'));
			options.Add(new LongOpt("reader-index", Argument.Required, null, 'i'));
			options.Add(new LongOpt("device-index", Argument.Required, null, 'i'));
			options.Add(new LongOpt("pcsc", Argument.No, null, 'p'));
			options.Add(new LongOpt("pcsc-all", Argument.No, null, 'P'));
			options.Add(new LongOpt("auth-user", Argument.Required, null, 'U'));
			options.Add(new LongOpt("auth-admin", Argument.Required, null, 'A'));
			options.Add(new LongOpt("bench", Argument.No, null, 'b'));
			options.Add(new LongOpt("quiet", Argument.No, null, 'q'));
			options.Add(new LongOpt("companion", Argument.Optional, null, 'C'));
			options.Add(new LongOpt("direct", Argument.No, null, 'D'));
			options.Add(new LongOpt("transmit", Argument.No, null, 'T'));
			options.Add(new LongOpt("network", Argument.Required, null, 'N'));
			options.Add(new LongOpt("ignore-companion", Argument.No, null, 256));
			options.Add(new LongOpt("no-service-detect", Argument.No, null, 256));
			options.Add(new LongOpt("verbose", Argument.Optional, null, 'v'));
			options.Add(new LongOpt("verbose-time", Argument.No, null, 259));
			options.Add(new LongOpt("verbose-context", Argument.No, null, 260));
			options.Add(new LongOpt("no-verbose-color", Argument.No, null, 261));
			options.Add(new LongOpt("no-verbose-colors", Argument.No, null, 261));
			options.Add(new LongOpt("no-console-colors", Argument.No, null, 262));
			options.Add(new LongOpt("no-colors", Argument.No, null, 262));
			options.Add(new LongOpt("colors", Argument.No, null, 262));
			options.Add(new LongOpt("help", Argument.No, null, 'h'));
			options.Add(new LongOpt("version", Argument.No, null, 'V'));
			options.Add(new LongOpt("versions", Argument.No, null, 258));
			options.Add(new LongOpt("banner", Argument.No, null, 'B'));


			OverrideArgsOptions(ref options);

			int c;

			// get options:
			string optString = "lLi:pPU:A:bqC::DTN:v::hVBC::";
			OverrideArgsString(ref optString);
			Getopt getopt = new Getopt(AppInfo.Name, args, optString, options.ToArray());
			// Lets getopt itself report unknown options or missing arguments before the default
			// case prints its own hint.
			getopt.Opterr = true;

			while ((c = getopt.getopt()) != -1)
			{
				string arg = getopt.Optarg;
				// Strips a leading "=", so that "-i=3", whose argument arrives as "=3", is read as
				// 3.
				if (arg != null && arg.StartsWith("="))
					arg = arg.Substring(1);

				switch (c)
				{
					case 'l': // --list
						showDeviceList = true;
						break;
					case 'L': // --list-details
						showDeviceList = true;
						showDeviceDetails = true;
						break;
					case 'i': // --index=<READER>
						if (arg == "*" || arg == "any")
						{
						    deviceIndex = -2;
						}
						else
						{ 
							// A non-number or a negative value is rejected. For example,
							// "--index=-1" fails here, which keeps -2 reserved for "*".
							if (!Int32.TryParse(arg, out deviceIndex) || (deviceIndex < 0))
							{
								Console.WriteLine("Invalid value '{0}' for --index parameter.", arg);
								return false;
							}
						}
						break;
					case 'N': // --network=<network device path>
						deviceNetworkPath = arg;
						break;
					case 'p':	// --pcsc
						accessMode = AccessMode.PcscControl;
						listMode = DirectDevice.ListMode.PcscControl;
						break;
					case 'P':	// --pcsc-all
						accessMode = AccessMode.PcscControl;
						listMode = DirectDevice.ListMode.PcscControl | DirectDevice.ListMode.PcscAll;
						break;
					case 'T':	// --transmit
						// Order matters: "-p -T" selects the transmit API, while "-T -p" fails
						// here.
						if (accessMode == AccessMode.PcscControl)
						{
							accessMode = AccessMode.PcscTransmit;
						}
						else
						{
							Console.WriteLine("--transmit shall be set only after --pcsc or --pcsc-all.");
							return false;
						}
						break;
					case 'C':	// --companion=<URL>
						// Replaces listMode outright, dropping Direct. A later -D adds Direct back
						// and turns the mode into DirectOrCompanion, but "-D -C" ends as Companion
						// only.
						accessMode = AccessMode.Companion;
						if (arg != null)
							CompanionDirectDevice.UserApiUrl = arg;
						listMode = DirectDevice.ListMode.Companion;
						break;
					case 'D':	// --direct
						if (accessMode == AccessMode.Companion)
						{
							accessMode = AccessMode.DirectOrCompanion;
						}
						listMode |= DirectDevice.ListMode.Direct;
						break;
					case 'U':	// --auth-user=<KEY>
						authUser = true;
						// Length bounds of 16 and 16 accept exactly 16 bytes, that is, 32 hex
						// digits.
						if ( !BinConvert.TryHexToBytes(arg, ref authKey, 16, 16) )
						{
							Console.WriteLine("The key shall be a 16-byte value, expressed in hex.");
							return false;
						}
						break;
					case 'A':	// --auth-admin=<KEY>
						authAdmin = true;
						if (!BinConvert.TryHexToBytes(arg, ref authKey, 16, 16))
						{
							Console.WriteLine("The key shall be a 16-byte value, expressed in hex.");
							return false;
						}
						break;
					case 'b': // --bench
						doBenchmark = true;
						break;
					case 'q': // --quiet
						quiet = true;
						break;
					case 256: // --ignore-companion / --no-service-detect
						dontDetectCompanion = true;
						break;
					case 259: // --verbose-time
						Logger.ConsoleShowTime = true;
						break;
					case 260: // --verbose-context
						Logger.ConsoleShowContext = true;
						break;
					case 261: // --no-verbose-colors
						Logger.ConsoleUseColors = false;
						break;
					case 262: // --no-console-colors
						UseColors = false;
						break;
					case 'v': // --verbose
						// A bare -v selects TRACE. A numeric argument such as "-v3" is mapped
						// through IntToLevel instead.
						DirectDevice.UseLogger = true;
						Logger.ConsoleLevel = SpringCard.LibCs.Logger.Level.TRACE;
						int v;
						if ((arg != null) && Int32.TryParse(arg, out v))
							Logger.ConsoleLevel = Logger.IntToLevel(v);
						break;
					// Informational options return false, so StartupCommon stops without touching
					// any device.
					case 'h':	// --help / -h
						Help();
						return false;
					case 258: // --versions
						DisplayVersions();
						return false;
					case 'V': // --version
						DisplayVersion();
						return false;
					case 'B': // --banner
						DisplayBanner();
						return false;
					default:
						if (!OnParseArg(c, arg))
						{
							Console.WriteLine("Invalid argument on command line");
							Console.WriteLine("Try " + AppInfo.Name + " --help");
							return false;
						}
						break;
				}
			}

			// Read only after every option is handled, so a derived tool's OnParseArg can still
			// change configFileName.
			configFile = CfgFile.OpenReadOnly(configFileName);

			if (authAdmin && authUser)
			{
				Console.WriteLine("Select auth-user or auth-admin, not both");
				return false;
			}

			// Check for extra arguments (not starting with "-" or "--")
			if (getopt.Optind < args.Length)
			{
				if (!AfterParseArgs(args, getopt.Optind))
				{
					Console.WriteLine("Invalid data on command line");
					Console.WriteLine("Try " + AppInfo.Name + " --help");
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Never really returns to its caller, because Exit ends the process. The device is closed
		/// first, so closing counts in the benchmark.
		/// </summary>
		protected int CleanupCommon(ExitCode exitCode)
		{
			if (device != null)
			{
				device.Close();
			}

			benchT1 = DateTime.Now;
			if (!quiet)
			{
				if (exitCode == ExitCode.Success)
				{
					if (SuccessMessage != null)
					{
						ConsoleColor(CLIProgram.ConsoleColorScheme.OK);
						Console.WriteLine(SuccessMessage);
						ConsoleColor();
					}
				}
				else
				{
					if (FailedMessage != null)
					{
						ConsoleColor(CLIProgram.ConsoleColorScheme.FAIL);
						Console.WriteLine(FailedMessage);
						ConsoleColor();
					}
				}
			}

			if (doBenchmark)
			{
				TimeSpan dt = benchT1 - benchT0;
				// Whole seconds come from truncating TotalSeconds, and the milliseconds are
				// zero-padded. For example, 2045 ms prints as "2.045s".
				Console.WriteLine("Time elapsed       : {0}.{1:D3}s", (int)dt.TotalSeconds, dt.Milliseconds);

				if (device != null)
				{
					UInt32 frameCount;
					UInt32 bytesSent;
					UInt32 bytesReceived;
					UInt32 responseMean;
					UInt32 responseMax;

					device.GetSessionStatistics(out frameCount, out bytesSent, out bytesReceived, out responseMean, out responseMax);

					Console.WriteLine("Commands/Responses : {0}", frameCount);
					Console.WriteLine("Bytes sent         : {0}", bytesSent);
					Console.WriteLine("Bytes received     : {0}", bytesReceived);
					Console.WriteLine("Mean response time : {0}ms", responseMean);
					Console.WriteLine("Max response time  : {0}ms", responseMax);
				}
			}

			return Exit(exitCode);
		}

		protected static int Exit(ExitCode exitCode)
		{
			// Environment.Exit ends the process here. The return after it only satisfies the int
			// signature.
			Environment.Exit((int)exitCode);
			return (int)exitCode;
		}

		/// <summary>
		/// When another instance is running, the Companion modes switch to its REST URI and drop
		/// Direct listing, while every other mode prints a blocking notice and fails. When none is
		/// running, DirectOrCompanion falls back to Direct, Companion prints a notice and still
		/// returns true, and the other modes simply continue.
		/// </summary>
		public bool DetectCompanionService()
		{
			if (SharedStatus.AnotherInstanceRunning()) 
			{
				if (accessMode == AccessMode.Companion || accessMode == AccessMode.DirectOrCompanion)
				{
					CompanionDirectDevice.DetectedApiUrl = SharedStatus.GetRestUri();
					logger.info("Using Companion with URL={0}", CompanionDirectDevice.ApiUrl());
					accessMode = AccessMode.Companion;
					// Clears the Direct flag so later enumeration lists only Companion devices,
					// even when -D was also given.
					listMode &= ~DirectDevice.ListMode.Direct;
					return true;
				}
				else
				{
					ConsoleColor(System.ConsoleColor.Red, System.ConsoleColor.White);
					ConsoleWriteLine("******************************************************************************");
					ConsoleWriteLine("* SpringCard Companion Service (or an other SpringCard Direct tool) is       *");
					ConsoleWriteLine("* already running.                                                           *");
					ConsoleWriteLine("*                                                                            *");
					ConsoleWriteLine("* Please stop all instances of the Service before running this tool, and     *");
					ConsoleWriteLine("* make sure that no other SpringCard Direct tool is running.                 *");
					ConsoleWriteLine("******************************************************************************");
					ConsoleColor();
					Console.WriteLine();
					ConsoleColor(System.ConsoleColor.Yellow);
					Console.WriteLine("Details:");
					Console.WriteLine("\tProcess:   {0}", SharedStatus.GetProcessBinary());
					Console.WriteLine("\tOwner:     {0}", SharedStatus.GetProcessUser());
					if (!string.IsNullOrEmpty(SharedStatus.GetRestUri()))
						Console.WriteLine("\tREST API:  {0}", SharedStatus.GetRestUri());
					if (!string.IsNullOrEmpty(SharedStatus.GetWebSocketUri()))
						Console.WriteLine("\tWebSocket: {0}", SharedStatus.GetWebSocketUri());
					ConsoleColor();
					return false;
				}
			}
			else
			{
				if (accessMode == AccessMode.Companion)
				{
					ConsoleColor(System.ConsoleColor.Red, System.ConsoleColor.White);
					ConsoleWriteLine("******************************************************************************");
					ConsoleWriteLine("* SpringCard Companion Service is NOT running.                               *");
					ConsoleWriteLine("******************************************************************************");
					ConsoleColor();
				}
				else if (accessMode == AccessMode.DirectOrCompanion)
				{
					logger.info("Using Direct access");
					accessMode = AccessMode.Direct;
					// Clears the Companion flag, so enumeration falls back to direct devices only.
					listMode &= ~DirectDevice.ListMode.Companion;
					return true;
				}
			}

			return true;
		}

		/// <summary>
		/// Creates and opens a SpringCore directly compliant device.
		/// </summary>
		/// <param name="devices">If not null, the function uses this list of devices, rather than calling DirectDevice.GetList() by itself</param>
		/// <param name="deviceIndex">Index of the SpringCore device to open in the list. Negative means "take the first device that can be opened"</param>
		public DirectDevice CreateAndOpenDevice(List<string> devices, int deviceIndex = 0, BlockingCollection<DirectDevice.IncomingEvent> eventQueue = null)
		{
			if (devices == null)
				devices = DirectDevice.GetList(listMode);

			DirectDevice.DeviceCreateOptionsE options = 0;
			// ForceTransmitApi is requested only when -T followed -p or -P.
			if (accessMode == AccessMode.PcscTransmit)
				options |= DirectDevice.DeviceCreateOptionsE.ForceTransmitApi;

			if (deviceIndex > devices.Count)
			{
				Console.WriteLine("No SpringCore device at index {0}", deviceIndex);
				return null;
			}

			// Any negative index means first come, first served. Each candidate is created and
			// opened in list order, the first to open is returned, and null comes back silently if
			// none opens.
			if (deviceIndex < 0)
			{
				deviceIndex = 0;
				while (deviceIndex < devices.Count)
				{
					DirectDevice device = DirectDevice.Create(devices, deviceIndex, options, eventQueue);
					if ((device != null) && device.Open())
					{
						Console.WriteLine("Selected SpringCore device at index {0}", deviceIndex);
						return device;
					}
					deviceIndex++;
				}
				return null;
			}
			else
			{
				// An explicit index gets one attempt. A failure is reported separately for
				// creating and for opening.
				DirectDevice device = DirectDevice.Create(devices, deviceIndex, options, eventQueue);
				if (device == null)
				{
					Console.WriteLine(String.Format("Failed to instanciate SpringCore Device at index {0}", deviceIndex));
					return null;
				}

				if (!device.Open())
				{
					Console.WriteLine("Failed to open SpringCore device at index {0}", deviceIndex);
					return null;
				}

				return device;
			}
		}

		public DirectDevice CreateAndOpenNetworkDevice(string deviceNetworkPath, BlockingCollection<DirectDevice.IncomingEvent> eventQueue = null)
		{
			// No enumeration or index applies here. The path is handed straight to
			// NetDirectDevice, which parses the address and any scheme or port.
			DirectDevice device = NetDirectDevice.Create(deviceNetworkPath, eventQueue);
			if (device == null)
			{
				Console.WriteLine(String.Format("Failed to instanciate SpringCore Device with network path {0}", deviceNetworkPath));
				return null;
			}

			if (!device.Open())
			{
				Console.WriteLine("Failed to open SpringCore device with network path {0}", deviceNetworkPath);
				return null;
			}

			return device;
		}

		public static void WriteTextFile(string FileName, string Content)
		{
			// Splits only on '\n' and writes each piece as its own line with the platform line
			// ending. For example, "a\nb" becomes two lines, each with its own line ending.
			File.WriteAllLines(FileName, Content.Split('\n'));
		}

		/// <summary>
		/// Removes CR, LF and tab characters, keeps the text between the first BEGIN and the
		/// following END marker for pemHeader, and Base64-decodes it. Returns null when either
		/// marker is missing.
		/// </summary>
		public static byte[] ReadPem(string FileName, string pemHeader)
		{
			string src = File.ReadAllText(FileName);
			src = src.Replace("\r", "");
			src = src.Replace("\n", "");
			src = src.Replace("\t", "");

			string strBegin = "-----BEGIN " + pemHeader + "-----";
			int begin = src.IndexOf(strBegin);
			if (begin < 0)
				return null;
			// Searching for END only after BEGIN means an END marker placed earlier in the file is
			// ignored.
			src = src.Substring(begin + strBegin.Length);

			string strEnd = "-----END " + pemHeader + "-----";
			int end = src.IndexOf(strEnd);
			if (end < 0)
				return null;
			src = src.Substring(0, end);

			return StrUtils.Base64Decode(src);
		}

		public static byte[] ReadRawFile(string FileName)
		{
			return File.ReadAllBytes(FileName);
		}

		public static void WriteRawFile(string FileName, byte[] buffer)
		{
            File.WriteAllBytes(FileName, buffer);
        }

		private static string WildCardToRegular(string value)
		{
			// Escapes every regex character, then turns the escaped ? into "." and the escaped *
			// into ".*", anchored at both ends. For example, "SC*5?" becomes "^SC.*5.$".
			return "^" + Regex.Escape(value).Replace("\\?", ".").Replace("\\*", ".*") + "$";
		}

		private static bool WildCardMatch(string Wildcard, string lookin)
		{
			// Lower-casing both sides makes the match case-insensitive, and the anchors make it
			// cover the whole product name.
			return Regex.IsMatch(lookin.ToLower(), WildCardToRegular(Wildcard.ToLower()));
		}

		/// <summary>
		/// Fills deviceList from listMode when it is null and leaves deviceIndex pointing at a
		/// valid entry. It returns false on an empty list, after printing a --list, or on a bad
		/// index. With a wildcard, the first device whose product name matches sets the index; if
		/// none matches, the index rules further down apply unchanged.
		/// </summary>
		public bool GetDeviceListAndCheckIndex(ref List<string> deviceList, ref int deviceIndex, bool showDeviceList, bool showDeviceDetails)
		{

			int i = 0;

			if (deviceList == null)
				deviceList = DirectDevice.GetList(listMode);

			if (deviceList.Count == 0)
			{
				Console.WriteLine("No SpringCore device found!");
				return false;
			}
			if (wildcard != null) { 
				foreach (var devicePath in deviceList)
				{ 
					// Each device is opened only to read its product name and is closed at once. A
					// device that fails to open is reported by CreateAndOpenDevice and then
					// skipped.
					DirectDevice device = CreateAndOpenDevice(deviceList, i, null);
					if (device != null)
					{
						string productName = device.GetProductName();
						device.Close();
						if ((productName != null) && WildCardMatch(wildcard, productName))
						{
							Console.WriteLine(string.Format("Matching device {0}: {1}", i, productName));
							deviceIndex = i;
							return true;
						}
					}
					i++;
				}
				// not matched any
		  }
			else if (showDeviceList)
			{
				if (deviceList.Count == 0)
				{
					Console.WriteLine("No SpringCore device found!");
				}
				else
				{
					Console.WriteLine("Found {0} possibly SpringCore compliant device(s):", deviceList.Count);
					foreach (var devicePath in deviceList)
					{
						DirectDevice device = CreateAndOpenDevice(deviceList, i, null);
						if (device != null)
						{
							string buffer = device.GetVendorName();
							if (String.IsNullOrEmpty(buffer))
								buffer = "Unknow";
							string productName = device.GetProductName();
							if (String.IsNullOrEmpty(productName))
								productName = "Unknow";
							string cardVariant = device.GetDetectedProductVariant();
							if (String.IsNullOrEmpty(cardVariant))
								Console.WriteLine("\t{0}: {1} {2}", i, buffer, productName);
							else
								Console.WriteLine("\t{0}: {1} {2} {3}", i, buffer, productName, cardVariant);
							if (showDeviceDetails)
							{
								buffer = device.GetSerialNumber();
								if (!String.IsNullOrEmpty(buffer))
									Console.WriteLine("\t\tSerial Number: {0}", buffer);
								buffer = device.GetVersion();
								if (!String.IsNullOrEmpty(buffer))
									Console.WriteLine("\t\tVersion:       {0}", buffer);
								buffer = device.GetHardwareReference();
								if (!String.IsNullOrEmpty(buffer))
									Console.WriteLine("\t\tHardware:      {0}", buffer);
								buffer = device.GetFirmwareName();
								if (!String.IsNullOrEmpty(buffer))
									Console.WriteLine("\t\tFirmware:      {0}", buffer);
								Console.WriteLine("\t\tDevice Path:   {0}", devicePath);
							}
							device.Close();
						}
						i++;
					}
				}
				return false;
			}

			// With exactly one device, index 0 is forced whatever --index said. For example,
			// --index=3 still opens device 0.
			if (deviceList.Count == 1)
			{
				deviceIndex = 0;
			}
			else if ((deviceList.Count > 1) && (deviceIndex == -1))
			{
				Console.WriteLine("Too many devices, please select one device using the --index option!");
				return false;
			}

			// Catches indexes past the end of the list. For example, with 3 devices, --index=3
			// fails here.
			if (deviceIndex > (deviceList.Count - 1))
			{
				Console.WriteLine("Wrong device index, have you tried the --list option?");
				return false;
			}

			return true;
		}
	}
}
