using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CompanionService.Config;
using CompanionServiceTray;
using Newtonsoft.Json.Linq;
using PridaFen;
using SpringCard.LibCs;
using SpringCard.LibCs.Windows.Forms;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The tray program BelmeRo.exe (007): its command-line actions as processes, the tray hosting the service core, its
	/// menu, notifications and keyboard wedge through its own form, and the update at start with the stand-in update
	/// server.
	/// </summary>
	[Collection("Service")]
	public class TrayTests
	{
		/// <summary>Runs BelmeRo.exe to its end (as another user: uid) and returns its output.</summary>
		internal static string Run(ProgramRunner runner, string args, int uid = 0)
		{
			RunningProgram p = runner.Start("BelmeRo", args, uid: uid);
			p.Close();
			p.WaitExit();
			return p.Output;
		}

		private static string RunEntries(ProgramRunner runner, bool allUsers)
		{
			string file = allUsers ? Path.Combine(runner.Folder, "registry", "LocalMachine") : Path.Combine(runner.Folder, ".mono", "registry", "CurrentUser");
			file = Path.Combine(file, "software", "microsoft", "windows", "currentversion", "run", "values.xml");
			return File.Exists(file) ? File.ReadAllText(file) : "";
		}

		[Fact]
		public void InitConfigAndCleanup()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				Assert.Equal("OK", Run(runner, "--init 1").Trim());
				JObject config = JObject.Parse(Run(runner, "--config"));
				Assert.Equal(1, (int)config["InstallFlavour"]);
				Assert.Equal(3998, (int)config["RestPort"]);
				Assert.Contains("InstallFlavour=1", File.ReadAllText(Path.Combine(runner.Folder, ".local", "springcard", "companion.cfg")));

				Assert.Equal("OK", Run(runner, "--cleanup").Trim());
				Assert.Equal(0, (int)JObject.Parse(Run(runner, "--config"))["InstallFlavour"]);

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
				Assert.Contains("BelmeRo.exe&quot;</value>", RunEntries(runner, false));
				Run(runner, "--uninstall");
				Assert.DoesNotContain("BelmeRo", RunEntries(runner, false));
			}
		}

		[Fact]
		public void GlobalInstallNeedsAdministratorRights()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				Process.Start("chmod", "777 \"" + runner.Folder + "\"").WaitForExit();
				Assert.Contains("Global changes must be performed with administrative priviledges.", Run(runner, "--install-global", 65534));
				Assert.DoesNotContain("BelmeRo", RunEntries(runner, true));

				Run(runner, "--install-global");
				Assert.Contains("BelmeRo.exe&quot; --global</value>", RunEntries(runner, true));
				Assert.Contains("Global changes must be performed", Run(runner, "--uninstall-global", 65534));
				Run(runner, "--uninstall-global");
				Assert.DoesNotContain("BelmeRo", RunEntries(runner, true));

				Run(runner, "--init 1");
				Assert.Contains("Global options are not enabled", Run(runner, "--install-global"));
			}
		}

		[Fact]
		public void TrayHostsTheCoreUntilAStopRequest()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				Run(runner, "--init 1");
				string uniqueId = (string)JObject.Parse(Run(runner, "--config"))["UniqueId"];
				Assert.True(ServiceTests.WaitAnswers(false), "Another service answers");
				RunningProgram tray = runner.Start("BelmeRo", "--no-update");
				Assert.True(ServiceTests.WaitAnswers(), tray.Output);

				JObject service = JObject.Parse(ServiceTests.Http("GET", "/service").Body);
				Assert.Equal("tray", (string)service["Mode"]);
				Assert.Equal(uniqueId, (string)service["UniqueId"]);

				Assert.Contains("success", ServiceTests.Http("POST", "/service/control", "{\"Command\":\"stop\"}").Body);
				tray.WaitExit();
				Assert.Equal(0, tray.ExitCode);
				Assert.False(ServiceTests.Answers());
			}
		}

		/// <summary>
		/// Runs the test on the tray form as Program.RunTray opens it, in a tray flavour: it hosts the core once its splash
		/// is hidden. The tray is stopped after, as an outside stop does, if the test left it open.
		/// </summary>
		private static void WithTray(Action<CompanionServiceTrayForm> test)
		{
			Assert.True(ServiceTests.WaitAnswers(false), "Another service answers");
			Program.no_splash = true;
			EventWaitHandle stop = new EventWaitHandle(false, EventResetMode.ManualReset);
			CompanionServiceTrayForm tray = new CompanionServiceTrayForm(true, false, stop, 0);
			try
			{
				using (UiHost.MessageBoxes errors = new UiHost.MessageBoxes(DialogResult.OK))
				{
					tray.Show();
					Assert.True(UiHost.Pump(() => ServiceTests.Answers() || errors.Texts.Count > 0));
					Assert.True(errors.Texts.Count == 0, string.Join("\n", errors.Texts));
				}
				test(tray);
			}
			finally
			{
				if (!tray.IsDisposed)
				{
					stop.Set();
					UiHost.Pump(() => tray.IsDisposed);
				}
			}
		}

		[Fact]
		public void MenuOpensItsWindowsAndExitStopsTheCore()
		{
			UiHost.Reset("InstallFlavour=1");
			WithTray(tray =>
			{
				JObject service = JObject.Parse(ServiceTests.Http("GET", "/service").Body);
				Assert.Equal("tray", (string)service["Mode"]);

				NotifyIcon icon = UiHost.Get<NotifyIcon>(tray, "notifyIcon");
				Assert.True(icon.Visible);
				Assert.Equal(icon.ContextMenuStrip, UiHost.Get<ContextMenuStrip>(tray, "contextMenuStrip"));
				string[] texts = icon.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Select(i => i.Text).ToArray();
				Assert.Equal(new[] { "Tessera Companion", "Open the Companion application", "Open the web application", "Status", "Open the log folder", "About", "Web site", "Options", "Global options", "Start the service", "Stop the service", "Exit" }, texts);
				Assert.True(UiHost.Get<ToolStripMenuItem>(tray, "miOptions").Available);
				Assert.False(UiHost.Get<ToolStripMenuItem>(tray, "miGlobalOptions").Available);

				// The web application's URL carries the ports and the service's id (no desktop here opens it)
				StringWriter log = new StringWriter();
				TextWriter console = Console.Out;
				Logger.Level level = Logger.ConsoleLevel;
				Console.SetOut(log);
				Logger.ConsoleLevel = Logger.Level.TRACE;
				try
				{
					UiHost.Get<ToolStripMenuItem>(tray, "miOpenWeb").PerformClick();
				}
				catch (Win32Exception)
				{
				}
				finally
				{
					Logger.ConsoleLevel = level;
					Console.SetOut(console);
				}
				Assert.Contains("Launching https://companion.example?service-host=127.0.0.1&service-api-port=3998&service-ws-port=3997&service-id=" + (string)service["UniqueId"], log.ToString());

				UiHost.Get<ToolStripMenuItem>(tray, "miStatus").PerformClick();
				UiHost.Get<ToolStripMenuItem>(tray, "miAbout").PerformClick();
				UiHost.Get<ToolStripMenuItem>(tray, "miOptions").PerformClick();
				List<Form> forms = UiHost.OpenForms();
				StatusForm status = forms.OfType<StatusForm>().Single();
				Assert.True(UiHost.Get<Panel>(status, "pServiceRunning").Visible);
				Assert.Equal("tray", UiHost.Get<Label>(status, "eExecutionMode").Text);
				Assert.Single(forms.OfType<AboutForm>());
				Assert.Single(forms.OfType<CompanionServiceOptionsForm>());
				foreach (Form form in forms.Where(f => f != tray))
					form.Close();

				using (UiHost.MessageBoxes boxes = new UiHost.MessageBoxes(DialogResult.Yes))
				{
					UiHost.Get<ToolStripMenuItem>(tray, "miClose").PerformClick();
					Assert.True(UiHost.Pump(() => tray.IsDisposed));
					Assert.Contains("Are you sure you want to exit?", boxes.Texts.Single());
				}
				Assert.False(ServiceTests.Answers());
			});
		}

		[Fact]
		public void NotificationsFromTheRestApi()
		{
			UiHost.Reset("InstallFlavour=1");
			WithTray(tray =>
			{
				using (UiHost.MessageBoxes boxes = new UiHost.MessageBoxes(DialogResult.OK))
				{
					Assert.Contains("success", ServiceTests.Http("POST", "/service/ui", "{\"Time\":-1,\"Title\":\"Card\",\"Text\":\"Present your card\",\"Icon\":\"warning\"}").Body);
					Assert.True(UiHost.Pump(() => boxes.Texts.Count > 0));
					Assert.Equal("Card: Present your card", boxes.Texts[0]);

					Assert.Contains("success", ServiceTests.Http("POST", "/service/ui", "{\"Time\":2,\"Title\":\"Card\",\"Text\":\"Balloon\",\"Icon\":\"info\"}").Body);
					UiHost.Pump(500);
					Assert.Single(boxes.Texts);
				}
			});
		}

		[Fact]
		public void KeyboardWedgeTypesTheCardsRead()
		{
			UiHost.Reset("InstallFlavour=1", "KeyboardWedgePrefix=<");
			WithTray(tray =>
			{
				Form target = new Form();
				TextBox box = new TextBox { Multiline = true, AcceptsReturn = true, Dock = DockStyle.Fill };
				target.Controls.Add(box);
				target.Show();
				UiHost.Activate(target);
				box.Focus();
				File.WriteAllText(Path.Combine(UiHost.Folder, "cards.txt"), "04A1B2C3D4\n");
				bool typed = UiHost.Pump(() => box.Text.EndsWith("\n"));
				target.Close();
				Assert.True(typed, box.Text);
				Assert.Equal("<04A1B2C3D4", box.Text.TrimEnd());
			});
		}

		[Fact]
		public void UpdateAtStartFromTheUpdateServer()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				string installer = Path.Combine(runner.Folder, "server", "CompanionSetup-9.9.9.9.exe");
				Directory.CreateDirectory(Path.GetDirectoryName(installer));
				File.Copy(Path.Combine(ProgramRunner.RepoRoot, "bin", "UpdateServer.exe"), installer);
				Directory.CreateDirectory(Path.Combine(runner.Folder, ".local", "springcard"));
				File.WriteAllLines(Path.Combine(runner.Folder, ".local", "springcard", "companion.cfg"), new[] { "InstallFlavour=3", "AutoUpdate=1" });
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
