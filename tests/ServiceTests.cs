/*
 * Tests the service executable's command-line actions, its console mode and its mono-service mode,
 * and holds the HTTP helpers the other service test classes reuse. Http sends one request to the
 * fixed REST address and returns status, body and headers even for error statuses. Answers and
 * WaitAnswers poll that; StartConsole uses them to require a free port before starting and an
 * answering API after. Each class of the "Service" collection uses the same ports, and xUnit runs
 * one collection's tests one at a time. Tests that stop the service also check that its shared
 * status file is gone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The service host ElnoBex.exe: its command-line actions, the console mode and the service mode (mono-service),
	/// with HTTP calls to the REST API on 127.0.0.1:3998. Every test using the service's ports joins this collection.
	/// </summary>
	[Collection("Service")]
	public class ServiceTests
	{
		/// <summary>
		/// One fixed address for every test, which is why all service tests share one collection
		/// instead of running in parallel.
		/// </summary>
		public const string Api = "http://127.0.0.1:3998";

		public sealed class Reply
		{
			public int Code;
			public string Body;
			public WebHeaderCollection Headers;
		}

		public static Reply Http(string method, string path, string body = null)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Api + path);
			request.Method = method;
			// A request that times out throws a WebException with no response, which this method
			// does not catch.
			request.Timeout = 30000;
			// A null body sends no content. An empty string still sets the JSON content type and
			// sends zero bytes, which the tests use for POSTs without a payload.
			if (body != null)
			{
				byte[] data = Encoding.UTF8.GetBytes(body);
				request.ContentType = "application/json";
				using (Stream s = request.GetRequestStream())
					s.Write(data, 0, data.Length);
			}
			HttpWebResponse response;
			try
			{
				response = (HttpWebResponse)request.GetResponse();
			}
			catch (WebException e) when (e.Response != null)
			{
				response = (HttpWebResponse)e.Response;
			}
			// Disposing the response and its reader releases the connection before the next
			// request.
			using (response)
			using (StreamReader reader = new StreamReader(response.GetResponseStream()))
				return new Reply { Code = (int)response.StatusCode, Body = reader.ReadToEnd(), Headers = response.Headers };
		}

		public static bool Answers()
		{
			// Any HTTP reply, including an error status, counts as answering. Only a WebException,
			// such as a refused connection, gives false; other exceptions propagate.
			try
			{
				Http("GET", "/service");
				return true;
			}
			catch (WebException)
			{
				return false;
			}
		}

		/// <summary>Waits until the REST API answers (or, answering false, until it no longer does).</summary>
		public static bool WaitAnswers(bool answering = true, int timeoutMs = 30000)
		{
			// Polls every 200 ms up to the timeout. When the state already matches, for example
			// nothing listening and answering false, it returns true without sleeping.
			DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
			while (Answers() != answering)
			{
				if (DateTime.Now > end)
					return false;
				Thread.Sleep(200);
			}
			return true;
		}

		/// <summary>ElnoBex.exe --console in a terminal, answering on 127.0.0.1:3998; environment: more "name=value"
		/// settings.</summary>
		public static RunningProgram StartConsole(ProgramRunner runner, params string[] environment)
		{
			// Fails fast if a service from an earlier test still holds the port.
			Assert.True(WaitAnswers(false), "Another service answers on " + Api);
			RunningProgram p = runner.Start("ElnoBex", "--console", true, 0, environment);
			// Waits first for the console prompt, then for the REST API, so callers can send
			// requests at once.
			Assert.True(p.WaitFor("is running, hit any key to stop"), p.Output);
			Assert.True(WaitAnswers(), p.Output);
			return p;
		}

		private static string SharedStatus(ProgramRunner runner)
		{
			// The file exists only while a service runs, so null lets tests check that it was
			// removed on stop or never written on a failed start.
			string file = Path.Combine(runner.Folder, "companion-shared-status.json");
			return File.Exists(file) ? File.ReadAllText(file) : null;
		}

		[Fact]
		public void HelpListsTheActions()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram p = runner.Run("ElnoBex", "--help");
				Assert.Contains("Usage: ElnoBex.exe [action] [options]", p.Output);
				Assert.Contains("--console         Execute in console mode", p.Output);
			}
		}

		[Fact]
		public void StatusTellsTheServiceIsNeitherInstalledNorRunning()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram p = runner.Run("ElnoBex", "--status");
				JObject status = JObject.Parse(p.Output);
				Assert.False((bool)status["Running"]);
				Assert.False((bool)status["Installed"]);
				// The status is printed as JSON; without an installed or running service both
				// flags are false.
				Assert.Equal("1.0", (string)status["Version"]);
			}
		}

		[Fact]
		public void ConfigShowsTheSettings()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				JObject config = JObject.Parse(runner.Run("ElnoBex", "--config").Output);
				Assert.Equal(3998, (int)config["RestPort"]);
				Assert.Equal(3997, (int)config["WebSocketPort"]);
				Assert.True((bool)config["Settings"]["UsbEnabled"]);
				// The identity is created once and kept
				Assert.Equal((string)config["UniqueId"], (string)JObject.Parse(runner.Run("ElnoBex", "--config").Output)["UniqueId"]);
			}
		}

		[Fact]
		public void InitSetsTheFlavourKeepsTheIdentityAndRefusesAFlavourThatIsNotANumber()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				string uniqueId = (string)JObject.Parse(runner.Run("ElnoBex", "--config").Output)["UniqueId"];
				Assert.Equal("OK", runner.Run("ElnoBex", "--init 3").Output.Trim());
				JObject config = JObject.Parse(runner.Run("ElnoBex", "--config").Output);
				Assert.Equal(3, (int)config["InstallFlavour"]);
				Assert.Equal(uniqueId, (string)config["UniqueId"]);
				// The flavour is also written to machine.cfg in the runner folder.
				Assert.Contains("InstallFlavour=3", File.ReadAllText(Path.Combine(runner.Folder, "machine.cfg")));

				// A flavour that is not a number prints both the reason and the generic
				// syntax-error line.
				RunningProgram p = runner.Run("ElnoBex", "--init service");
				Assert.Contains("Unsupported flavour", p.Output);
				Assert.Contains("Syntax error. Try ElnoBex.exe --help for help.", p.Output);
			}
		}

		[Fact]
		public void CleanupErasesTheConfig()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				string uniqueId = (string)JObject.Parse(runner.Run("ElnoBex", "--config").Output)["UniqueId"];
				Assert.Equal("OK", runner.Run("ElnoBex", "--cleanup").Output.Trim());
				// After cleanup the next --config run produces a different UniqueId, so the stored
				// identity was erased.
				Assert.NotEqual(uniqueId, (string)JObject.Parse(runner.Run("ElnoBex", "--config").Output)["UniqueId"]);
			}
		}

		[Fact]
		public void TwoActionsAreASyntaxError()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram p = runner.Run("ElnoBex", "--status --config");
				// Two actions together print only the syntax-error line.
				Assert.Equal("Syntax error. Try ElnoBex.exe --help for help.", p.Output.Trim());
			}
		}

		[Fact]
		public void ConsoleServesTheServiceRoutesUntilAKeyIsPressed()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				string uniqueId = (string)JObject.Parse(runner.Run("ElnoBex", "--config").Output)["UniqueId"];
				RunningProgram p = StartConsole(runner);

				Reply service = Http("GET", "/service");
				// Browser pages are answered only for the suite's web application (the ServerUrl setting)
				Assert.Equal("https://companion.example", service.Headers["Access-Control-Allow-Origin"]);
				JObject o = JObject.Parse(service.Body);
				Assert.Equal("VeldaNix Companion Service", (string)o["Name"]);
				Assert.Equal("console", (string)o["Mode"]);
				Assert.Equal("linux", (string)o["Platform"]);
				Assert.Equal(uniqueId, (string)o["UniqueId"]);

				Assert.Equal("Linux", (string)JObject.Parse(Http("GET", "/service/system").Body)["OSPlatform"]);
				Assert.Equal("ElnoBex.exe", (string)JObject.Parse(Http("GET", "/service/versions").Body)["ElnoBex"]["Filename"]);
				Assert.True((bool)JObject.Parse(Http("GET", "/service/settings").Body)["UsbEnabled"]);

				Assert.Contains("\"success\"", Http("POST", "/service/ui", "{\"Time\":5,\"Title\":\"Hello\",\"Text\":\"A message for the user\",\"Icon\":\"warning\"}").Body);
				Assert.True(p.WaitFor("A message for the user"), p.Output);
				Assert.Contains("WARNING", p.Output);

				// Unknown routes answer 404 with an "error" body.
				Reply unknown = Http("GET", "/no/such/route");
				Assert.Equal(404, unknown.Code);
				Assert.Contains("\"error\"", unknown.Body);

				// A preflight OPTIONS request answers 200 and lists the allowed methods.
				Reply options = Http("OPTIONS", "/devices");
				Assert.Equal(200, options.Code);
				Assert.Equal("OPTIONS, GET, POST, PUT, DELETE", options.Headers["Access-Control-Allow-Methods"]);

				JObject status = JObject.Parse(SharedStatus(runner));
				Assert.Equal("console", (string)status["Mode"]);
				Assert.Equal("http://127.0.0.1:3998", (string)status["RestUri"]);

				// A key press ends console mode with exit code 0. The port stops answering by the
				// time the process has exited.
				p.Input("x");
				p.WaitExit();
				Assert.Equal(0, p.ExitCode);
				Assert.False(Answers());
			}
		}

		[Fact]
		public void ConsoleControlResetsThenStops()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram p = StartConsole(runner);

				// pause is refused with 499 in console mode, while reset succeeds.
				Assert.Equal(499, Http("POST", "/service/control", "{\"Command\":\"pause\"}").Code);
				Assert.Contains("\"success\"", Http("POST", "/service/control", "{\"Command\":\"reset\"}").Body);
				// Two seconds give the reset time to finish; the service must then still answer in
				// console mode and show no close prompt.
				Thread.Sleep(2000);
				Assert.Equal("console", (string)JObject.Parse(Http("GET", "/service").Body)["Mode"]);
				Assert.DoesNotContain("Hit any key to close", p.Output);

				// STOP in capitals is accepted. The service stops answering and removes its shared
				// status, but the process keeps waiting for a key.
				Assert.Contains("\"success\"", Http("PUT", "/service/control", "{\"Command\":\"STOP\"}").Body);
				Assert.True(p.WaitFor("Hit any key to close the windows"), p.Output);
				Assert.False(Answers());
				Assert.Null(SharedStatus(runner));

				p.Input("x");
				p.WaitExit();
			}
		}

		[Fact]
		public void ConsoleFailsWhenTheRestPortIsTaken()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				Assert.True(WaitAnswers(false), "Another service answers on " + Api);
				// Holding the REST port makes the console start fail, so the process exits on its
				// own; finally frees the port for later tests.
				TcpListener other = new TcpListener(IPAddress.Loopback, 3998);
				other.Start();
				try
				{
					RunningProgram p = runner.Start("ElnoBex", "--console", terminal: true);
					p.WaitExit();
					Assert.Contains("Failed to start VeldaNix Companion Service", p.Output);
					Assert.Null(SharedStatus(runner));
				}
				finally
				{
					other.Stop();
				}
			}
		}

		[Fact]
		public void ServiceRunsUnderMonoService()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				Assert.True(WaitAnswers(false), "Another service answers on " + Api);
				// Off Windows its settings are the machine's
				File.WriteAllLines(Path.Combine(runner.Folder, "machine.cfg"), new[] { "UniqueId=5E55AA00-0000-4000-8000-000000000001" });
				string lockFile = Path.Combine(runner.Folder, "ElnoBex.lock");
				// The launcher is awaited only until it returns. The lock file then holds the
				// service's process id, which the finally block reads to kill it.
				runner.StartCommand("mono-service", "-l:" + lockFile + " -d:" + runner.Folder + " \"" + Path.Combine(ProgramRunner.RepoRoot, "bin", "ElnoBex.exe") + "\"").WaitExit();
				try
				{
					Assert.True(WaitAnswers());
					JObject service = JObject.Parse(Http("GET", "/service").Body);
					Assert.Equal("service", (string)service["Mode"]);
					Assert.Equal("5E55AA00-0000-4000-8000-000000000001", (string)service["UniqueId"]);
					Assert.Equal("service", (string)JObject.Parse(SharedStatus(runner))["Mode"]);

					// A service has no desktop: the notification goes to the WebSocket clients
					using (WebSocketClient client = new WebSocketClient())
					{
						// The client makes one call before the notification is sent.
						client.Call("pcsc.readers");
						Assert.Contains("\"success\"", Http("POST", "/service/ui", "{\"Time\":5,\"Title\":\"Hello\",\"Text\":\"A message for the user\",\"Icon\":\"info\"}").Body);
						JObject notification = (JObject)client.WaitEvent("Service.Notification")["params"];
						Assert.Equal("A message for the user", (string)notification["Text"]);
						Assert.Equal("Hello", (string)notification["Title"]);
					}
				}
				finally
				{
					// Kills the service by the id in the lock file even when an assertion failed,
					// so the port is freed.
					Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
				}
				// After the kill the API must stop answering and the shared status file must be
				// removed.
				Assert.True(WaitAnswers(false));
				Assert.Null(SharedStatus(runner));
			}
		}
	}
}
