using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The WebSocket JSON-RPC API of the service (ElnoBex.exe --console, 127.0.0.1:3997): the reader's events, the PC/SC
	/// readers (also over REST) and the errors.
	/// </summary>
	[Collection("Service")]
	public class ServiceWebSocketTests
	{
		private static ServiceTests.Reply Http(string method, string path, string body = null)
		{
			return ServiceTests.Http(method, path, body);
		}

		private static void Stop(RunningProgram service)
		{
			// Any key stops the console; the process is waited for so its ports are free for the
			// next test.
			service.Input("x");
			service.WaitExit();
		}

		private static void PresentCard(ProgramRunner runner, string uid)
		{
			// Each line appended to cards.txt in the run folder presents one card with that UID.
			File.AppendAllText(Path.Combine(runner.Folder, "cards.txt"), uid + "\n");
		}

		/// <summary>The reader's state event telling that status ("active" or "inactive").</summary>
		private static JObject StateChange(WebSocketClient client, string status)
		{
			// Matching on Status as well skips any earlier StateChange events still queued.
			return client.WaitFor(m => ((string)m["event"] == "Reader.StateChange") && ((string)m["params"]["Status"] == status));
		}

		/// <summary>The ReaderId of the simulated contactless reader, as pcsc.readers gives it.</summary>
		private static string ContactlessReaderId(WebSocketClient client)
		{
			JObject readers = (JObject)client.Call("pcsc.readers")["result"];
			// Reader order in the list is not fixed, so the contactless one is found by name.
			int index = readers["Names"].Select(n => (string)n).ToList().FindIndex(n => n.Contains("Contactless"));
			return (string)readers["ReaderIds"][index];
		}

		[Fact]
		public void ReaderStartSendsTheCardsAndTheStateToTheClient()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram service = ServiceTests.StartConsole(runner);
				string deviceId = (string)JArray.Parse(Http("GET", "/devices").Body)[0]["DeviceId"];
				using (WebSocketClient client = new WebSocketClient())
				{
					// Stopping first means the start below must send a fresh "active" event.
					Assert.Equal("success", (string)client.Call("reader.stop." + deviceId)["result"]["Result"]);
					StateChange(client, "inactive");

					Assert.Equal("success", (string)client.Call("reader.start." + deviceId)["result"]["Result"]);
					JObject state = StateChange(client, "active");
					Assert.Equal(deviceId, (string)state["params"]["DeviceId"]);
					Assert.Equal("ISO14443-4", (string)state["params"]["Protocols"][0]);

					PresentCard(runner, "04112233445566");
					JObject tag = (JObject)client.WaitEvent("Reader.TagRead")["params"];
					Assert.Equal("04112233445566", (string)tag["TagId"]);
					Assert.True((bool)tag["IsInsert"]);
					Assert.Equal("ISO14443-A", (string)tag["Interface"]);

					Assert.Equal("success", (string)client.Call("reader.stop." + deviceId)["result"]["Result"]);
					StateChange(client, "inactive");

					JObject unknown = client.Call("reader.start.NoSuchDevice");
					Assert.Equal(404, (int)unknown["error"]["code"]);
					Assert.Equal("Not found", (string)unknown["error"]["message"]);
				}
				Stop(service);
			}
		}

		[Fact]
		public void PcscReaderCardAnswersTheClientWhileItHoldsTheToken()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram service = ServiceTests.StartConsole(runner);
				using (WebSocketClient client = new WebSocketClient())
				{
					JObject readers = (JObject)client.Call("pcsc.readers")["result"];
					Assert.Contains("Simulated CoreReader Contactless (5C000001) 00", readers["Names"].Select(n => (string)n));
					string readerId = ContactlessReaderId(client);
					string method = "pcsc.reader." + readerId;

					JObject reader = (JObject)client.Call(method)["result"];
					Assert.Equal("present", (string)reader["Status"]);
					Assert.Equal("5C000001", (string)reader["SerialNumber"]);
					Assert.Equal((string)JArray.Parse(Http("GET", "/devices").Body)[0]["DeviceId"], (string)reader["ParentDeviceId"]);

					JObject connect = (JObject)client.Call(method + ".connect")["result"];
					Assert.Equal("success", (string)connect["Result"]);
					Assert.Equal("T=1", (string)connect["Protocol"]);
					Assert.Equal((string)reader["ATR"], (string)connect["ATR"]);
					string token = (string)connect["Token"];
					// While a token is held, the status adds in_use.
					Assert.Equal("present,in_use", (string)client.Call(method)["result"]["Status"]);

					Assert.Equal("04A1B2C3D4E5809000", (string)client.Call(method + ".transmit", new { Command = "FFCA000000", Token = token })["result"]["Response"]);

					// A token not handed out is refused within the result, not as a JSON-RPC
					// error.
					JObject wrongToken = (JObject)client.Call(method + ".transmit", new { Command = "FFCA000000", Token = "0123" })["result"];
					Assert.Equal("error", (string)wrongToken["Result"]);
					Assert.Equal("Invalid Token", (string)wrongToken["Message"]);

					// Control class, identity 03: the reader's serial number
					Assert.Equal("00" + "3543303030303031", (string)client.Call(method + ".control", new { Command = "580103", Token = token })["result"]["Response"]);

					Assert.Equal("success", (string)client.Call(method + ".disconnect", new { Token = token })["result"]["Result"]);
					Assert.Equal("present", (string)client.Call(method)["result"]["Status"]);

					// An unknown reader is a JSON-RPC error with code 404.
					JObject unknown = client.Call("pcsc.reader.NoSuchReader.connect");
					Assert.Equal(404, (int)unknown["error"]["code"]);
				}
				Stop(service);
			}
		}

		[Fact]
		public void BadFramesGetTheirJsonRpcErrors()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram service = ServiceTests.StartConsole(runner);
				using (WebSocketClient client = new WebSocketClient())
				{
					// Unparseable text gets -32700 with a null id, since no id could be read from
					// it.
					client.Send("this is not JSON");
					JObject parseError = client.WaitFor(m => m["error"] != null);
					Assert.Equal(-32700, (int)parseError["error"]["code"]);
					Assert.Equal("Parse error", (string)parseError["error"]["message"]);
					Assert.Equal(JTokenType.Null, parseError["id"].Type);

					// An unknown method gets -32601.
					JObject unknown = client.Call("device.list");
					Assert.Equal(-32601, (int)unknown["error"]["code"]);
					Assert.Equal("Method not found", (string)unknown["error"]["message"]);
				}
				Stop(service);
			}
		}

		[Fact]
		public void PcscReadersOverRest()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram service = ServiceTests.StartConsole(runner);
				Assert.True((bool)JObject.Parse(Http("GET", "/pcsc/status").Body)["ServiceAvailable"]);

				JObject readers = JObject.Parse(Http("GET", "/pcsc/readers").Body);
				int index = readers["Names"].Select(n => (string)n).ToList().FindIndex(n => n.Contains("Contactless"));
				string path = "/pcsc/reader/" + (string)readers["ReaderIds"][index];
				Assert.Equal("Contactless", (string)JObject.Parse(Http("GET", path).Body)["SlotName"]);
				Assert.Equal(404, Http("GET", "/pcsc/reader/NoSuchReader").Code);

				// An empty body is accepted by connect.
				JObject connect = JObject.Parse(Http("POST", path + "/connect", "").Body);
				string token = (string)connect["Token"];
				Assert.Equal("3B8F8001804F0CA0000003060300030000000068", (string)connect["ATR"]);
				Assert.Equal("04A1B2C3D4E5809000", (string)JObject.Parse(Http("POST", path + "/transmit", "{\"Token\":\"" + token + "\",\"Command\":\"FFCA000000\"}").Body)["Response"]);
				Assert.Equal("Invalid Token", (string)JObject.Parse(Http("POST", path + "/transmit", "{\"Token\":\"0123\",\"Command\":\"FFCA000000\"}").Body)["Message"]);
				Assert.Equal("success", (string)JObject.Parse(Http("POST", path + "/reset", "{\"Token\":\"" + token + "\"}").Body)["Result"]);
				Assert.Equal("003543303030303031", (string)JObject.Parse(Http("POST", path + "/control", "{\"Token\":\"" + token + "\",\"Command\":\"580103\"}").Body)["Response"]);
				// The token of one reader drives no other
				string contact = "/pcsc/reader/" + (string)readers["ReaderIds"][1 - index];
				Assert.Equal("This token does not belong to this reader", (string)JObject.Parse(Http("POST", contact + "/control", "{\"Token\":\"" + token + "\",\"Command\":\"580103\"}").Body)["Message"]);
				Assert.Equal("success", (string)JObject.Parse(Http("POST", path + "/disconnect", "{\"Token\":\"" + token + "\"}").Body)["Result"]);

				// Without a token, control connects for the one command
				Assert.Equal("003543303030303031", (string)JObject.Parse(Http("POST", path + "/control", "{\"Command\":\"580103\"}").Body)["Response"]);

				Assert.Contains("success", Http("POST", path + "/wink", "").Body);
				// The simulated reader counts winks in reader.json.
				Assert.Equal(1, (int)JObject.Parse(File.ReadAllText(Path.Combine(runner.Folder, "reader.json")))["WinkCount"]);
				Stop(service);
			}
		}

		[Fact]
		public void EventsReachEveryClientAndStillReachTheOthersWhenOneLeaves()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram service = ServiceTests.StartConsole(runner);
				// The client that leaves comes first in the server's list of clients
				WebSocketClient leaves = new WebSocketClient();
				// The call completes before the second client connects, which fixes the order of
				// the two clients on the server.
				leaves.Call("pcsc.readers");
				using (WebSocketClient stays = new WebSocketClient())
				{
					stays.Call("pcsc.readers");
					PresentCard(runner, "04000000000001");
					Assert.Equal("04000000000001", (string)leaves.WaitEvent("Reader.TagRead")["params"]["TagId"]);
					Assert.Equal("04000000000001", (string)stays.WaitEvent("Reader.TagRead")["params"]["TagId"]);

					// Dispose aborts without the closing handshake, so the server finds the client
					// gone only when it sends to it.
					leaves.Dispose();
					// Gives the server time to notice before the next event is sent.
					Thread.Sleep(500);
					PresentCard(runner, "04000000000002");
					Assert.Equal("04000000000002", (string)stays.WaitEvent("Reader.TagRead")["params"]["TagId"]);
				}
				Stop(service);
			}
		}

		[Fact]
		public void PcscReaderListFollowsTheReaderAndConnectNeedsACard()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram service = ServiceTests.StartConsole(runner);
				using (WebSocketClient client = new WebSocketClient())
				{
					string method = "pcsc.reader." + ContactlessReaderId(client);

					// The file makes the reader report no card present.
					File.WriteAllText(Path.Combine(runner.Folder, "pcsc-empty"), "");
					Assert.Equal("empty", (string)client.Call(method)["result"]["Status"]);
					JObject connect = (JObject)client.Call(method + ".connect")["result"];
					Assert.Equal("error", (string)connect["Result"]);
					Assert.Equal("SCARD_E_NO_SMARTCARD", (string)connect["Error"]);

					// The file unplugs the readers; the watcher notices within its 2 s round,
					// hence the wait.
					File.WriteAllText(Path.Combine(runner.Folder, "unplugged"), "");
					Assert.True(WaitReaders(client, 0), "The readers are still listed");
					Assert.Equal(404, (int)client.Call(method)["error"]["code"]);

					File.Delete(Path.Combine(runner.Folder, "unplugged"));
					// Both readers, contact and contactless, come back.
					Assert.True(WaitReaders(client, 2), "The readers are not listed again");
				}
				Stop(service);
			}
		}

		/// <summary>Waits until pcsc.readers lists that many readers (the watcher looks every 2 s).</summary>
		private static bool WaitReaders(WebSocketClient client, int count)
		{
			// Fifteen seconds is several of the watcher's 2 s rounds.
			DateTime end = DateTime.Now.AddSeconds(15);
			while (((JArray)client.Call("pcsc.readers")["result"]["Names"]).Count != count)
			{
				if (DateTime.Now > end)
					return false;
				Thread.Sleep(500);
			}
			return true;
		}
	}

	/// <summary>A WebSocket client of the service (ws://127.0.0.1:3997/): JSON-RPC calls, and the messages it received.</summary>
	public sealed class WebSocketClient : IDisposable
	{
		/// <summary>
		/// ClientWebSocket allows one receive at a time, so only Receive reads from it.
		/// </summary>
		private readonly ClientWebSocket socket = new ClientWebSocket();
		private readonly List<JObject> received = new List<JObject>();
		private int lastId;

		public WebSocketClient()
		{
			socket.ConnectAsync(new Uri("ws://127.0.0.1:3997/"), CancellationToken.None).Wait();
			// Receiving starts right after connecting, so no message sent to this client is
			// missed.
			Task.Run(Receive);
		}

		private async Task Receive()
		{
			// A message longer than the 64 KiB buffer arrives in parts, which are joined until
			// EndOfMessage.
			byte[] buffer = new byte[65536];
			StringBuilder text = new StringBuilder();
			try
			{
				for (;;)
				{
					WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
					if (result.MessageType == WebSocketMessageType.Close)
						return;
					text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
					if (!result.EndOfMessage)
						continue;
					lock (received)
					{
						received.Add(JObject.Parse(text.ToString()));
						// Wakes every WaitFor waiting on the list.
						Monitor.PulseAll(received);
					}
					text.Clear();
				}
			}
			catch (WebSocketException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
		}

		public void Send(string text)
		{
			socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
		}

		/// <summary>Sends a request and returns the message answering it.</summary>
		public JObject Call(string method, object parameters = null)
		{
			// Ids count from 1 per client, so the answer is found by its id among the events.
			string id = (++lastId).ToString();
			JObject request = new JObject { ["id"] = id, ["jsonrpc"] = "2.0", ["method"] = method };
			if (parameters != null)
				request["params"] = JObject.FromObject(parameters);
			Send(request.ToString());
			return WaitFor(m => (string)m["id"] == id);
		}

		public JObject WaitEvent(string name, int timeoutMs = 15000)
		{
			return WaitFor(m => (string)m["event"] == name, timeoutMs);
		}

		/// <summary>Takes the first message received that matches, waiting for it.</summary>
		public JObject WaitFor(Func<JObject, bool> match, int timeoutMs = 15000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
			lock (received)
			{
				for (;;)
				{
					// The oldest match is taken; messages that do not match stay for later waits,
					// so an event received before its wait is not lost.
					JObject message = received.FirstOrDefault(match);
					if (message != null)
					{
						received.Remove(message);
						return message;
					}
					// Recomputed after each wake, so all the waits together stay within timeoutMs.
					int left = (int)(end - DateTime.Now).TotalMilliseconds;
					if (left <= 0)
						throw new TimeoutException("No such message. Received:\n" + string.Join("\n", received));
					// Wait releases the lock, letting Receive add messages meanwhile.
					Monitor.Wait(received, left);
				}
			}
		}

		/// <summary>Leaves without the closing handshake, as a client that goes away does.</summary>
		public void Dispose()
		{
			socket.Abort();
			socket.Dispose();
		}
	}
}
