/*
 * Checks BelmeRo in two ways. Its command-line actions run as child processes, and the tests read
 * their output, machine.cfg and the registry files kept under the runner's folder. Its tray form
 * is built inside the test process beside a service started through UiHost, and its menu items are
 * clicked. The last test runs UpdateServer on port 3989: the tray at start downloads a newer
 * installer, or records the check date when it is up to date. The class is in the "Service"
 * collection, so it does not run in parallel with others that start the service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CompanionServiceTray;
using Newtonsoft.Json.Linq;
using PridaFen;
using SpringCard.LibCs;
using SpringCard.LibCs.Windows.Forms;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The tray program BelmeRo.exe (007): its command-line actions as processes, the tray beside the running service
	/// (off Windows the flavour is always the service's) and its menu through its own form, and the update at start with
	/// the stand-in update server.
	/// </summary>
	[Collection("Service")]
	public class TrayTests
	{
		/// <summary>Runs BelmeRo.exe to its end (as another user: uid) and returns its output.</summary>
		internal static string Run(ProgramRunner runner, string args, int uid = 0)
		{
			// uid runs the program as another user; 0 is the default.
			RunningProgram p = runner.Start("BelmeRo", args, uid: uid);
			p.Close();
			p.WaitExit();
			return p.Output;
		}

		private static string RunEntries(ProgramRunner runner, bool allUsers)
		{
			// Autostart entries are read from values.xml under the Run key of the registry kept in
			// files: machine-wide under registry/LocalMachine, per user under
			// .mono/registry/CurrentUser. A missing file gives "", so DoesNotContain also holds
			// when nothing was ever written.
			string file = allUsers ? Path.Combine(runner.Folder, "registry", "LocalMachine") : Path.Combine(runner.Folder, ".mono", "registry", "CurrentUser");
			file = Path.Combine(file, "software", "microsoft", "windows", "currentversion", "run", "values.xml");
			return File.Exists(file) ? File.ReadAllText(file) : "";
		}

		[Fact]
		public void InitConfigAndCleanup()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				// --init 3 writes InstallFlavour=3 to machine.cfg, --config prints it as JSON, and
				// --cleanup removes it again.
				Assert.Equal("OK", Run(runner, "--init 3").Trim());
				JObject config = JObject.Parse(Run(runner, "--config"));
				Assert.Equal(3, (int)config["InstallFlavour"]);
				Assert.Equal(3998, (int)config["RestPort"]);
				string machine = Path.Combine(runner.Folder, "machine.cfg");
				Assert.Contains("InstallFlavour=3", File.ReadAllText(machine));

				Assert.Equal("OK", Run(runner, "--cleanup").Trim());
				Assert.DoesNotContain("InstallFlavour", File.ReadAllText(machine));

				// A flavour that is not a number is refused, and the syntax error line follows.
				string bad = Run(runner, "--init x");
				Assert.Contains("Unsupported flavour", bad);
				Assert.Contains("Syntax error. Try BelmeRo.exe --help for help.", bad);
			}
		}

		[Fact]
		public void HelpAndUnknownOptions()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				string help = Run(runner, "--help");
				Assert.Contains("Usage: BelmeRo.exe [action] [options]", help);
				Assert.Contains("--install-global", help);
				Assert.Contains("Syntax error. Try BelmeRo.exe --help for help.", Run(runner, "--bogus"));
				// --install and --uninstall together are a syntax error.
				Assert.Contains("Syntax error", Run(runner, "--install --uninstall"));
			}
		}

		[Fact]
		public void StopWithNoTrayRunningEndsAtOnce()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				string output = Run(runner, "--stop");
				Assert.Contains("Stopping 0 instance(s)", output);
				Assert.EndsWith("Done.", output.Trim());
			}
		}

		[Fact]
		public void InstallRegistersTheAutostartEntry()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				Run(runner, "--install");
				// The registered value ends with the quoted path of the exe; values.xml stores the
				// quote as &quot;.
				Assert.Contains("BelmeRo.exe&quot;</value>", RunEntries(runner, false));
				Run(runner, "--uninstall");
				Assert.DoesNotContain("BelmeRo", RunEntries(runner, false));
			}
		}

		[Fact]
		public void GlobalInstallIsRefusedBesideTheServiceAndGlobalOptionsNeedRoot()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				// Both global actions are refused while the installation uses the service, and
				// nothing is written under LocalMachine.
				foreach (string action in new[] { "--install-global", "--uninstall-global" })
					Assert.Contains("Tray install/uninstall is not enabled for this installation uses the service.", Run(runner, action));
				Assert.DoesNotContain("BelmeRo", RunEntries(runner, true));

				// The folder is opened to every user so that the run as uid 65534 can work in it;
				// --options-global is then refused for lacking root rights.
				Process.Start("chmod", "777 \"" + runner.Folder + "\"").WaitForExit();
				Assert.Contains("Global changes must be performed with administrative priviledges.", Run(runner, "--options-global", 65534));
			}
		}

		[Fact]
		public void AnotherUserReadsTheConfigBeforeTheMachineFolderExists()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				// The machine's file in a folder that only root may create
				Directory.CreateDirectory(Path.Combine(runner.Folder, "etc"));
				// The runner folder is opened to all users, but etc is not, so the other user
				// cannot create etc/springcard; the config is still read, with flavour 3.
				Process.Start("chmod", "777 \"" + runner.Folder + "\"").WaitForExit();
				RunningProgram p = runner.Start("BelmeRo", "--config", uid: 65534, environment: "COMPANION_MACHINE_CONFIG=" + Path.Combine(runner.Folder, "etc", "springcard", "companion.cfg"));
				p.Close();
				p.WaitExit();
				Assert.Equal(3, (int)JObject.Parse(p.Output)["InstallFlavour"]);
			}
		}

		/// <summary>The id of a running process whose command line holds the text, or 0.</summary>
		private static int ProcessWith(string commandLine)
		{
			foreach (string folder in Directory.GetDirectories("/proc"))
			{
				try
				{
					// cmdline separates arguments with NUL bytes, which are turned into spaces so
					// that a whole command line can be matched; the folder name is the process id.
					// Entries with no readable cmdline throw and are skipped, and the first match
					// is returned.
					if (File.ReadAllText(Path.Combine(folder, "cmdline")).Replace('\0', ' ').Contains(commandLine))
						return int.Parse(Path.GetFileName(folder));
				}
				catch (Exception)
				{
					// Not a process, or one that has ended
				}
			}
			return 0;
		}

		/// <summary>
		/// The tray as Program.RunTray opens it for root, beside the running service: it starts no core, its menu opens
		/// the status window and the global options (BelmeRo.exe --options-global), and Exit leaves the service running.
		/// </summary>
		[Fact]
		public void TrayBesideTheRunningServiceOpensItsWindowsAndExitLeavesTheService()
		{
			UiHost.Reset();
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram service = UiHost.StartService(runner);
				// The service's UniqueId comes from its REST /service answer and is later expected
				// in the web application's URL.
				string uniqueId = (string)JObject.Parse(ServiceTests.Http("GET", "/service").Body)["UniqueId"];
				Program.no_splash = true;
				// The stop handle is set in finally to close the tray if a failed assertion leaves
				// it open.
				EventWaitHandle stop = new EventWaitHandle(false, EventResetMode.ManualReset);
				CompanionServiceTrayForm tray = new CompanionServiceTrayForm(true, false, stop, 0);
				StringWriter log = new StringWriter();
				TextWriter console = Console.Out;
				Logger.Level level = Logger.ConsoleLevel;
				// The console is captured at trace level so that the tray's log lines can be
				// waited for; both settings are process-wide and are restored in finally.
				Console.SetOut(log);
				Logger.ConsoleLevel = Logger.Level.TRACE;
				try
				{
					tray.Show();
					// The log must show that, beside the running service, the tray does not launch
					// its own.
					Assert.True(UiHost.Pump(() => log.ToString().Contains("SpringCard Companion Service shall be running as a background service")), log.ToString());
					Assert.DoesNotContain("Launching SpringCard Companion Service as tray icon", log.ToString());

					NotifyIcon icon = UiHost.Get<NotifyIcon>(tray, "notifyIcon");
					Assert.True(icon.Visible);
					Assert.Equal(icon.ContextMenuStrip, UiHost.Get<ContextMenuStrip>(tray, "contextMenuStrip"));
					string[] texts = icon.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Select(i => i.Text).ToArray();
					// The menu texts must appear in this order; Options is not available here,
					// while Global options is.
					Assert.Equal(new[] { "Tessera Companion", "Open the Companion application", "Open the web application", "Status", "Open the log folder", "About", "Web site", "Options", "Global options", "Start the service", "Stop the service", "Exit" }, texts);
					Assert.False(UiHost.Get<ToolStripMenuItem>(tray, "miOptions").Available);
					Assert.True(UiHost.Get<ToolStripMenuItem>(tray, "miGlobalOptions").Available);

					// The web application's URL carries the ports and the service's id (no desktop here opens it)
					try
					{
						// A Win32Exception from opening the URL is ignored; the launch line is
						// already in the log and is checked after.
						UiHost.Get<ToolStripMenuItem>(tray, "miOpenWeb").PerformClick();
					}
					catch (Win32Exception)
					{
					}
					Assert.Contains("Launching https://companion.example?service-host=127.0.0.1&service-api-port=3998&service-ws-port=3997&service-id=" + uniqueId, log.ToString());

					UiHost.Get<ToolStripMenuItem>(tray, "miStatus").PerformClick();
					UiHost.Get<ToolStripMenuItem>(tray, "miAbout").PerformClick();
					List<Form> forms = UiHost.OpenForms();
					// Status and About must each open exactly one form; every form but the tray is
					// then closed.
					StatusForm status = forms.OfType<StatusForm>().Single();
					Assert.True(UiHost.Get<Panel>(status, "pServiceRunning").Visible);
					Assert.Equal("console", UiHost.Get<Label>(status, "eExecutionMode").Text);
					Assert.Single(forms.OfType<AboutForm>());
					foreach (Form form in forms.Where(f => f != tray))
						form.Close();

					UiHost.Get<ToolStripMenuItem>(tray, "miGlobalOptions").PerformClick();
					// Global options starts a separate BelmeRo.exe --options-global, found through
					// /proc; it must still be running after two more seconds of pumping before it
					// is killed.
					Assert.True(UiHost.Pump(() => ProcessWith("BelmeRo.exe --options-global") != 0));
					UiHost.Pump(2000);
					int options = ProcessWith("BelmeRo.exe --options-global");
					Assert.NotEqual(0, options);
					Process.GetProcessById(options).Kill();

					// Message boxes are answered Yes and their texts recorded, so Exit's
					// confirmation closes the tray.
					using (UiHost.MessageBoxes boxes = new UiHost.MessageBoxes(DialogResult.Yes))
					{
						UiHost.Get<ToolStripMenuItem>(tray, "miClose").PerformClick();
						Assert.True(UiHost.Pump(() => tray.IsDisposed));
						Assert.Contains("Are you sure you want to exit SpringCard Companion Service tray?", boxes.Texts.Single());
					}
					// The service must still answer after the tray has exited.
					Assert.True(ServiceTests.Answers());
				}
				finally
				{
					Logger.ConsoleLevel = level;
					Console.SetOut(console);
					if (!tray.IsDisposed)
					{
						stop.Set();
						// If an assertion left the tray open, the stop handle is set and the loop
						// pumped until it is disposed; the service is then ended with "x".
						UiHost.Pump(() => tray.IsDisposed);
					}
					service.Input("x");
					service.WaitExit();
				}
			}
		}

		[Fact]
		public void UpdateAtStartFromTheUpdateServer()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				// The installer is named by its version and served from server/; the test copies
				// UpdateServer.exe to serve as its bytes.
				string installer = Path.Combine(runner.Folder, "server", "CompanionSetup-9.9.9.9.exe");
				Directory.CreateDirectory(Path.GetDirectoryName(installer));
				File.Copy(Path.Combine(ProgramRunner.RepoRoot, "bin", "UpdateServer.exe"), installer);
				Directory.CreateDirectory(Path.Combine(runner.Folder, ".local", "springcard"));
				// AutoUpdate=1 in the user's companion.cfg turns on the check at start.
				File.WriteAllLines(Path.Combine(runner.Folder, ".local", "springcard", "companion.cfg"), new[] { "AutoUpdate=1" });
				// COMPANION_UPDATE_URL points the tray at the update server on port 3989.
				string url = "COMPANION_UPDATE_URL=http://127.0.0.1:3989/";

				RunningProgram server = runner.Start("UpdateServer", "--port 3989 --version 9.9.9.9 --file \"" + installer + "\"");
				Assert.True(server.WaitFor("Serving version 9.9.9.9"), server.Output);
				RunningProgram tray = runner.Start("BelmeRo", "--verbose", environment: url);
				tray.WaitExit();
				Assert.Equal(0, tray.ExitCode);
				Assert.Contains("Updater: updating the application", tray.Output);
				Assert.True(server.WaitFor("GET /download/CompanionSetup-9.9.9.9.exe"), server.Output);
				Assert.True(File.Exists(Path.Combine(runner.Folder, "CompanionSetup-9.9.9.9.exe")));
				server.Close();
				server.WaitExit();

				// The second server offers the tray's own version, so the tray reports it is up to
				// date and writes today's date into companion.cfg.
				server = runner.Start("UpdateServer", "--port 3989 --version " + CompanionService.Library.ModuleInfo.FullVersion + " --file \"" + installer + "\"");
				Assert.True(server.WaitFor("Serving version"), server.Output);
				tray = runner.Start("BelmeRo", "--verbose --autostop 1", environment: url);
				tray.WaitExit();
				Assert.Contains("Updater: we are up to date", tray.Output);
				Assert.Contains(System.DateTime.Now.ToString("yyyy-MM-dd"), File.ReadAllText(Path.Combine(runner.Folder, ".local", "springcard", "companion.cfg")));
				server.Close();
				server.WaitExit();
			}
		}
	}
}
