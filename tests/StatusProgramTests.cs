/*
 * Runs PridaFen in the console, where it prints the running service's status as JSON, or "{}" when
 * no service runs. It also builds its StatusForm inside the test process to check which panel and
 * labels the window shows. The class is in the "Service" collection, so xunit does not run it in
 * parallel with the other classes there, which start the service too.
 */
using System.Windows.Forms;
using CompanionService.Config;
using CompanionService.Status;
using Newtonsoft.Json.Linq;
using PridaFen;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The status program PridaFen.exe (004): the running service's status in the console, or in its window.
	/// </summary>
	[Collection("Service")]
	public class StatusProgramTests
	{
		[Fact]
		public void PrintsAnEmptyObjectOrTheStatusOfTheRunningService()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				// With no service running, the output is only "{}" and the exit code is 0.
				RunningProgram p = runner.Run("PridaFen", "");
				Assert.Equal("{}", p.Output.Trim());
				Assert.Equal(0, p.ExitCode);

				RunningProgram service = ServiceTests.StartConsole(runner);
				// The status is read while the console service runs; the service is ended with "x"
				// before the assertions, which check the values read earlier.
				JObject status = JObject.Parse(runner.Run("PridaFen", "").Output);
				service.Input("x");
				service.WaitExit();

				Assert.Equal("console", (string)status["Mode"]);
				Assert.Equal(3998, (int)status["RestPort"]);
				Assert.Equal(3997, (int)status["WebSocketPort"]);
				Assert.Equal("http://127.0.0.1:3998", (string)status["RestUri"]);
				Assert.Equal("ws://127.0.0.1:3997", (string)status["WebSocketUri"]);
				Assert.EndsWith("ElnoBex.exe", (string)status["ProcessBinary"]);
				Assert.False(string.IsNullOrEmpty((string)status["Version"]));
			}
		}

		[Fact]
		public void HelpAndUnknownOptions()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				string help = runner.Run("PridaFen", "--help").Output;
				Assert.Contains("Usage: PridaFen.exe [options]", help);
				Assert.Contains("--window", help);
				Assert.DoesNotContain("{}", help);
				Assert.Contains("Syntax error. Try PridaFen.exe --help for help.", runner.Run("PridaFen", "--bogus").Output);
			}
		}

		private static StatusForm Open(CompanionServiceStatus status)
		{
			// The form gets the status snapshot and a new CompanionServiceConfig; the message loop
			// is pumped before its panels are read.
			StatusForm form = new StatusForm(status, new CompanionServiceConfig());
			form.Show();
			UiHost.Pump(200);
			return form;
		}

		private static bool Shows(StatusForm form, string panel)
		{
			return UiHost.Get<Panel>(form, panel).Visible;
		}

		/// <summary>The window as PridaFen.exe --window opens it, with the service running, then not running.</summary>
		[Fact]
		public void WindowShowsTheRunningServiceOrThatItDoesNotRun()
		{
			UiHost.Reset();
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram service = UiHost.StartService(runner);
				// The form is built from a status read while the service ran, so it still shows
				// the running panel after the service has ended.
				CompanionServiceStatus status = CompanionServiceStatus.ReadCurrent();
				StatusForm form = Open(status);
				service.Input("x");
				service.WaitExit();
				Assert.True(Shows(form, "pServiceRunning"));
				Assert.False(Shows(form, "pServiceNotRunning") || Shows(form, "pServiceNotInstalled"));
				Assert.Equal("http://127.0.0.1:3998", UiHost.Get<Label>(form, "eREST").Text);
				Assert.Equal("ws://127.0.0.1:3997", UiHost.Get<Label>(form, "eWebSocket").Text);
				Assert.Equal("AllUsersWithService", UiHost.Get<Label>(form, "eInstallationMode1").Text);
				Assert.Equal("console", UiHost.Get<Label>(form, "eExecutionMode").Text);
				Assert.Equal(status.Version, UiHost.Get<Label>(form, "eVersion").Text);
				UiHost.Get<Button>(form, "btnClose").PerformClick();
				// The close button must dispose the form; the pump runs until that condition
				// holds.
				Assert.True(UiHost.Pump(() => form.IsDisposed));
			}

			// After the using block the service has ended, so a fresh status read gives the
			// not-running panel, with the installation mode in its second label.
			StatusForm stopped = Open(CompanionServiceStatus.ReadCurrent());
			Assert.True(Shows(stopped, "pServiceNotRunning"));
			Assert.False(Shows(stopped, "pServiceRunning") || Shows(stopped, "pServiceNotInstalled"));
			Assert.Equal("AllUsersWithService", UiHost.Get<Label>(stopped, "eInstallationMode2").Text);
			stopped.Close();
		}
	}
}
