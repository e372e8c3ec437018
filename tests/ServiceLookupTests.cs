/*
 * Tests network-reader lookup and network setup through the service, checking both the REST
 * replies and the events a WebSocket client receives. Each test starts the console service and one
 * or two network-reader simulator processes, waiting for each to print "listening", then opens a
 * WebSocket client. Lookup runs a one-second lookup and maps each found reader's MAC address to
 * its TemporaryId; the setup tests pass that id to /setup/{id}/network. Processes are stopped at
 * the end of each test body, not in a finally block.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The network readers' lookup and setup through the service (ElnoBex.exe --console): REST requests, and the events
	/// its WebSocket clients receive. The network readers are stand-ins (NetworkReader.exe) answering on the loopback.
	/// </summary>
	[Collection("Service")]
	public class ServiceLookupTests
	{
		private static ServiceTests.Reply Http(string method, string path, string body = null)
		{
			return ServiceTests.Http(method, path, body);
		}

		/// <summary>
		/// Close then WaitExit, so the process has ended before the next step or test starts.
		/// </summary>
		private static void Stop(RunningProgram program)
		{
			program.Close();
			program.WaitExit();
		}

		private static RunningProgram StartReader(ProgramRunner runner, string arguments)
		{
			RunningProgram reader = runner.Start("NetworkReader", arguments);
			// Waiting for "listening" lets the service's lookup find the reader; on timeout the
			// assertion shows the reader's output.
			Assert.True(reader.WaitFor("listening"), reader.Output);
			return reader;
		}

		/// <summary>Looks the network readers up for a second: their TemporaryId by MAC address.</summary>
		private static Dictionary<string, string> Lookup(WebSocketClient client)
		{
			Assert.Contains("success", Http("POST", "/lookup/begin", "{\"Channel\":\"network\",\"Timeout\":1}").Body);
			// Waits for the End event first to learn how many Found events to read, then reads
			// exactly that many. A repeated MAC address keeps the later TemporaryId.
			int count = (int)client.WaitEvent("DeviceLookup.End")["params"]["Count"];
			Dictionary<string, string> found = new Dictionary<string, string>();
			for (int i = 0; i < count; i++)
			{
				JObject device = (JObject)client.WaitEvent("DeviceLookup.Found")["params"];
				found[(string)device["PhysAddress"]] = (string)device["TemporaryId"];
			}
			return found;
		}

		private static string Setup(string temporaryId, string body)
		{
			return Http("PUT", "/setup/" + temporaryId + "/network", body).Body;
		}

		[Fact]
		public void LookupFindsTheNetworkReadersUntilItsTimeIsUp()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram service = ServiceTests.StartConsole(runner);
				// The single argument is used as the reader's MAC address. It equals the USB
				// reader's serial number, which links the two.
				RunningProgram first = StartReader(runner, "5C000001");
				// Arguments are the MAC address and the reader's name; the third-party name comes
				// back in the Found event.
				RunningProgram second = StartReader(runner, "00:11:22:33:44:55 NetReader");
				using (WebSocketClient client = new WebSocketClient())
				{
					client.Call("pcsc.readers");
					Assert.Contains("success", Http("POST", "/lookup/begin", "{\"Channel\":\"network\",\"Timeout\":2}").Body);
					// A second begin while the first lookup runs is refused with 422 "Already
					// Running".
					ServiceTests.Reply again = Http("POST", "/lookup/begin", "{\"Channel\":\"network\",\"Timeout\":2}");
					Assert.Equal(422, again.Code);
					Assert.Contains("Already Running", again.Body);

					JObject begin = (JObject)client.WaitEvent("DeviceLookup.Begin")["params"];
					Assert.Equal("network", (string)begin["Channel"]);
					Assert.Equal(2, (int)begin["Timeout"]);
					// The two Found events are taken in arrival order. Single then picks each by
					// MAC address, so order does not matter, but a missing or doubled address
					// throws.
					List<JObject> found = new List<JObject> { (JObject)client.WaitEvent("DeviceLookup.Found")["params"], (JObject)client.WaitEvent("DeviceLookup.Found")["params"] };
					JObject usbReader = found.Single(d => (string)d["PhysAddress"] == "5C000001");
					JObject other = found.Single(d => (string)d["PhysAddress"] == "00:11:22:33:44:55");
					// The reader whose MAC address is the USB reader's serial number is that device
					Assert.Equal((string)JArray.Parse(Http("GET", "/devices").Body)[0]["DeviceId"], (string)usbReader["AssociatedDeviceId"]);
					Assert.Equal("NetReader", (string)other["Name"]);
					Assert.Equal("127.0.0.1", (string)other["IpAddress"]);
					Assert.True((bool)other["Dhcp"]);
					Assert.Null(other["AssociatedDeviceId"]);

					// End reports a Count of 2, and /lookup/end returns both readers; the
					// addresses are sorted because the result's order is not fixed.
					Assert.Equal(2, (int)client.WaitEvent("DeviceLookup.End")["params"]["Count"]);
					JArray result = JArray.Parse(Http("POST", "/lookup/end", "{\"Channel\":\"network\"}").Body);
					Assert.Equal(new[] { "00:11:22:33:44:55", "5C000001" }, result.Select(d => (string)d["PhysAddress"]).OrderBy(a => a));
					// Ending a lookup that is no longer running answers "Not Active".
					Assert.Contains("Not Active", Http("POST", "/lookup/end", "{\"Channel\":\"network\"}").Body);
				}
				Stop(first);
				Stop(second);
				Stop(service);
			}
		}

		[Fact]
		public void LookupAnswersItsParameterErrors()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram service = ServiceTests.StartConsole(runner);
				// A Timeout of 61 is rejected as an invalid parameter. The ble channel is refused
				// with 422 "Not Yet Implemented".
				ServiceTests.Reply reply = Http("POST", "/lookup/begin", "{\"Channel\":\"network\",\"Timeout\":61}");
				Assert.Equal(422, reply.Code);
				Assert.Contains("Invalid Parameter", reply.Body);
				ServiceTests.Reply ble = Http("POST", "/lookup/begin", "{\"Channel\":\"ble\",\"Timeout\":5}");
				Assert.Equal(422, ble.Code);
				Assert.Contains("Not Yet Implemented", ble.Body);
				Stop(service);
			}
		}

		[Fact]
		public void SetupSendsTheNetworkSettingsToTheReader()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram service = ServiceTests.StartConsole(runner);
				RunningProgram reader = StartReader(runner, "00:11:22:33:44:55");
				using (WebSocketClient client = new WebSocketClient())
				{
					string temporaryId = Lookup(client)["00:11:22:33:44:55"];

					// Static settings carry address, mask, gateway and semicolon-separated DNS
					// servers. The reader echoes them in one "configured" line, which is the proof
					// the settings reached it.
					Assert.Contains("success", Setup(temporaryId, "{\"Dhcp\":false,\"IpAddress\":\"127.0.0.2\",\"IpMask\":\"255.0.0.0\",\"IpGateway\":\"127.0.0.1\",\"DnsServers\":\"127.0.0.1;127.0.0.3\"}"));
					JObject success = (JObject)client.WaitEvent("DeviceSetup.Success")["params"];
					Assert.Equal(temporaryId, (string)success["TemporaryId"]);
					Assert.Equal("127.0.0.2", (string)success["IpAddress"]);
					Assert.True(reader.WaitFor("00:11:22:33:44:55 configured: static 127.0.0.2/255.0.0.0 gateway 127.0.0.1 dns 127.0.0.1;127.0.0.3"), reader.Output);

					// Switching to DHCP yields a Success event with Dhcp true and no IpAddress
					// field.
					Assert.Contains("success", Setup(temporaryId, "{\"Dhcp\":true}"));
					success = (JObject)client.WaitEvent("DeviceSetup.Success")["params"];
					Assert.True((bool)success["Dhcp"]);
					Assert.Null(success["IpAddress"]);
					Assert.True(reader.WaitFor("00:11:22:33:44:55 configured: dhcp"), reader.Output);

					// An unknown temporary id answers 410.
					Assert.Equal(410, Http("PUT", "/setup/NoSuchDevice/network", "{\"Dhcp\":true}").Code);
				}
				Stop(reader);
				Stop(service);
			}
		}

		[Fact]
		public void SetupFailsWithAWrongWritePasswordOrAReaderThatDoesNotAnswer()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram service = ServiceTests.StartConsole(runner);
				// The third argument sets the reader's write password.
				RunningProgram reader = StartReader(runner, "00:11:22:33:44:55 NetReader secret");
				using (WebSocketClient client = new WebSocketClient())
				{
					string temporaryId = Lookup(client)["00:11:22:33:44:55"];

					// The HTTP reply is success even with a wrong password. The failure arrives
					// only as a Failed event with code 1, and the reader prints no "configured"
					// line.
					Assert.Contains("success", Setup(temporaryId, "{\"Dhcp\":true,\"WritePassword\":\"guess\"}"));
					JObject failed = (JObject)client.WaitEvent("DeviceSetup.Failed")["params"];
					Assert.Equal(1, (int)failed["ErrorCode"]);
					Assert.Equal("Wrong write password", (string)failed["ErrorMessage"]);
					Assert.DoesNotContain("configured", reader.Output);

					Assert.Contains("success", Setup(temporaryId, "{\"Dhcp\":true,\"WritePassword\":\"secret\"}"));
					client.WaitEvent("DeviceSetup.Success");

					// With the reader stopped, setup still answers success over HTTP. The Failed
					// event then carries code -1 and "No response from device".
					Stop(reader);
					Assert.Contains("success", Setup(temporaryId, "{\"Dhcp\":true,\"WritePassword\":\"secret\"}"));
					failed = (JObject)client.WaitEvent("DeviceSetup.Failed")["params"];
					Assert.Equal(-1, (int)failed["ErrorCode"]);
					Assert.Equal("No response from device", (string)failed["ErrorMessage"]);
				}
				Stop(service);
			}
		}
	}
}
