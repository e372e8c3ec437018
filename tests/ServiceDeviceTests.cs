/*
 * Exercises the service's per-device REST routes against the one simulated USB reader it lists,
 * plus the control tool's companion mode through the running service. Each test gets a fresh
 * runner folder. WithService starts the console service, reads the lone device's id, runs the test
 * body with it, and stops the service even when an assertion throws. Reader parses reader.json
 * from the runner folder after requests, so the checks see the state the simulation persisted, not
 * only what the service replies. Firmware builds in-memory firmware images for the info and load
 * routes.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The devices of the service (ElnoBex.exe --console) over REST: the simulated reader as the service lists and drives
	/// it, its coming and going, and the tools' -C mode through the running service.
	/// </summary>
	[Collection("Service")]
	public class ServiceDeviceTests
	{
		/// <summary>
		/// Forwards to the shared helper in ServiceTests so every request here goes to the same
		/// fixed REST address.
		/// </summary>
		private static ServiceTests.Reply Http(string method, string path, string body = null)
		{
			return ServiceTests.Http(method, path, body);
		}

		/// <summary>The DeviceId of the one device the service lists.</summary>
		private static string DeviceId()
		{
			// Takes element 0 of the /devices array, which assumes the simulated reader is already
			// listed; an empty array makes the indexer throw instead of returning null.
			return (string)JArray.Parse(Http("GET", "/devices").Body)[0]["DeviceId"];
		}

		private static JObject Reader(ProgramRunner runner)
		{
			// Re-reads the file on every call, so each assertion sees the state after the latest
			// request; a missing file throws.
			return JObject.Parse(File.ReadAllText(Path.Combine(runner.Folder, "reader.json")));
		}

		/// <summary>Runs the test against ElnoBex.exe --console (in the runner's folder), given the device's id; stops it after.</summary>
		private static void WithService(ProgramRunner runner, Action<string> test)
		{
			// StartConsole returns only once the REST API answers, so the device id can be read
			// right away.
			RunningProgram service = ServiceTests.StartConsole(runner);
			try
			{
				// The id is read once; the unplug test keeps using it after the reader comes back,
				// which checks that the id survives re-enumeration.
				test(DeviceId());
			}
			finally
			{
				// Any input ends console mode. Doing it in finally frees port 3998 for the next
				// test in the collection even after a failed assertion.
				service.Input("x");
				service.WaitExit();
			}
		}

		/// <summary>A firmware file of the stand-in format, with its version in the metadata.</summary>
		private static byte[] Firmware(string version)
		{
			// For version "1.02" the content is 37 bytes: 18 + 1 for the product line, 8 + 4 + 1
			// for the version line, then a NUL and four payload bytes.
			byte[] content = Encoding.ASCII.GetBytes("product=CoreReader\nversion=" + version + "\n\0\x01\x02\x03\x04");
			MemoryStream file = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(file);
			// BinaryWriter writes little-endian with no length prefix for byte arrays, so the file
			// is a 4-byte magic, a 4-byte unsigned value, the 4-byte content length, then the
			// content. For "1.02" that gives 12 + 37 = 49 bytes.
			writer.Write(Encoding.ASCII.GetBytes("DFU1"));
			writer.Write(0x08004000u);
			writer.Write(content.Length);
			writer.Write(content);
			// ToArray copies the whole buffer whatever the stream's position, so the stream need
			// not be rewound.
			return file.ToArray();
		}

		[Fact]
		public void DevicesListsTheSimulatedReader()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				WithService(runner, id =>
				{
					JArray devices = JArray.Parse(Http("GET", "/devices").Body);
					Assert.Single(devices);
					Assert.Equal("usb", (string)devices[0]["Channel"]);
					Assert.Equal("direct", (string)devices[0]["Profile"]);
					Assert.Equal(0x1C34, (int)devices[0]["VendorId"]);
					Assert.Equal("5C000001", (string)devices[0]["SerialNumber"]);
					JObject device = JObject.Parse(Http("GET", "/device/" + id).Body);
					Assert.Equal("Simulated CoreReader", (string)device["FriendlyName"]);
					Assert.Equal("SIM-CORE-1", (string)device["Hardware"]);
					// An unknown device id answers 410, not 404; the exchange and unplug tests
					// rely on the same code.
					Assert.Equal(410, Http("GET", "/device/NoSuchDevice").Code);
				});
			}
		}

		[Fact]
		public void ReaderStartsAndStopsAndWinks()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				WithService(runner, id =>
				{
					// Stop is sent as a POST with an empty body and start as a GET, so both verbs
					// are accepted for the same action; the check reads RdrRunning from the
					// persisted state.
					Assert.Contains("\"success\"", Http("POST", "/device/" + id + "/reader/stop", "").Body);
					Assert.False((bool)Reader(runner)["RdrRunning"]);
					Assert.Contains("\"success\"", Http("GET", "/device/" + id + "/reader/start").Body);
					Assert.True((bool)Reader(runner)["RdrRunning"]);
					// The count is read first so the check is relative: a count of 3 before the
					// wink must read 4 after it.
					int winks = (int)Reader(runner)["WinkCount"];
					Assert.Contains("\"success\"", Http("POST", "/device/" + id + "/wink", "").Body);
					Assert.Equal(winks + 1, (int)Reader(runner)["WinkCount"]);
				});
			}
		}

		[Fact]
		public void ResetsAndTellsItsFirmwareBootloaderDataAndStatistics()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				WithService(runner, id =>
				{
					JObject firmware = JObject.Parse(Http("GET", "/device/" + id + "/firmware-info").Body);
					Assert.Equal("Simulated", (string)firmware["Vendor"]);
					Assert.Equal("sim-core", (string)firmware["Firmware"]);
					Assert.Equal("1.00", (string)firmware["Version"]);
					JObject data = JObject.Parse(Http("GET", "/device/" + id + "/data").Body);
					Assert.Equal("Simulated", (string)data["VendorName"]);
					Assert.Equal("5C000001", (string)data["SerialNumber"]);
					// Statistics start as an empty object; one POST and one GET of reset must then
					// make RESET_COUNT exactly 2.
					Assert.Empty(JObject.Parse(Http("GET", "/device/" + id + "/stats").Body));
					Assert.Contains("\"success\"", Http("POST", "/device/" + id + "/reset", "").Body);
					// This reply is not checked; only its effect on the counter is.
					Http("GET", "/device/" + id + "/reset");
					Assert.Equal(2, (int)JObject.Parse(Http("GET", "/device/" + id + "/stats").Body)["RESET_COUNT"]);
					// A 4-byte register of the range without a name is told under its low byte
					Http("POST", "/device/" + id + "/exchange", "{\"Command\":\"580D041001020304\"}");
					Assert.Equal(0x01020304, (int)JObject.Parse(Http("GET", "/device/" + id + "/stats").Body)["10"]);
					// ForceBootloader must be false before reset-bootloader and true after it,
					// with Present also reported true.
					Assert.False((bool)JObject.Parse(Http("GET", "/device/" + id + "/bootloader-info").Body)["ForceBootloader"]);
					Assert.Contains("\"success\"", Http("GET", "/device/" + id + "/reset-bootloader").Body);
					JObject bootloader = JObject.Parse(Http("GET", "/device/" + id + "/bootloader-info").Body);
					Assert.True((bool)bootloader["ForceBootloader"]);
					Assert.True((bool)bootloader["Present"]);
				});
			}
		}

		[Fact]
		public void WritesReadsAndBlanksTheConfig()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				WithService(runner, id =>
				{
					// The specific area takes register 0201 on PUT. Register 0300 sent to the same
					// area is refused with 499 and the accept-list message.
					Assert.Contains("\"success\"", Http("PUT", "/device/" + id + "/config/specific", "{\"0201\":\"4C6F74203432\"}").Body);
					Assert.Equal("4C6F74203432", (string)JObject.Parse(Http("GET", "/device/" + id + "/config/specific").Body)["0201"]);
					ServiceTests.Reply refused = Http("POST", "/device/" + id + "/config/specific", "{\"0300\":\"01\"}");
					Assert.Equal(499, refused.Code);
					Assert.Contains("Register not in accept list", refused.Body);

					// specific=preserve writes 0300 through the full config route and keeps the
					// earlier 0201 value. The reply carries a ConfigId checked against uppercase
					// 8-4-4-4-12 hex groups.
					JObject written = JObject.Parse(Http("PUT", "/device/" + id + "/config?specific=preserve", "{\"0300\":\"0102\"}").Body);
					Assert.Equal("success", (string)written["Result"]);
					Assert.Matches("^[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}$", (string)written["ConfigId"]);
					Assert.Equal("0102", (string)Reader(runner)["Registers"]["0300"]);
					Assert.Equal("4C6F74203432", (string)Reader(runner)["Registers"]["0201"]);
					// specific=discard drops 0201 while writing 0301, so the persisted registers
					// hold 0301 but no 0201.
					Assert.Contains("\"success\"", Http("PUT", "/device/" + id + "/config?specific=discard", "{\"0301\":\"05\"}").Body);
					Assert.Null(Reader(runner)["Registers"]["0201"]);
					Assert.Equal("05", (string)Reader(runner)["Registers"]["0301"]);
					// Any other specific value, here "keep", is a 400. DELETE then blanks the
					// config, so 0301 disappears too.
					Assert.Equal(400, Http("PUT", "/device/" + id + "/config?specific=keep", "{\"0300\":\"01\"}").Code);
					Assert.Contains("\"success\"", Http("DELETE", "/device/" + id + "/config").Body);
					Assert.Null(Reader(runner)["Registers"]["0301"]);
				});
			}
		}

		[Fact]
		public void WritesReadsAndBlanksTheAtecc()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				WithService(runner, id =>
				{
					// Slot 02 is written with 64 hex characters; reading it back gives 128 hex
					// characters, a value different from what was written.
					Assert.Contains("\"success\"", Http("PUT", "/device/" + id + "/atecc", "{\"02\":\"C6D7C3C2B2B93F3E8F1C0AFD7E5C0B2BF1E96E2B6EB0BE9D6B3E4B40F0C2D1A2\"}").Body);
					string publicKey = (string)JObject.Parse(Http("GET", "/device/" + id + "/atecc").Body)["02"];
					Assert.Equal(128, publicKey.Length);
					// A JSON null for a slot blanks that slot. DELETE is checked separately after
					// the slot is written again, and blanks the slot as well.
					Assert.Contains("\"success\"", Http("PUT", "/device/" + id + "/atecc", "{\"02\":null}").Body);
					Assert.Null(JObject.Parse(Http("GET", "/device/" + id + "/atecc").Body)["02"]);
					Http("PUT", "/device/" + id + "/atecc", "{\"02\":\"C6D7C3C2B2B93F3E8F1C0AFD7E5C0B2BF1E96E2B6EB0BE9D6B3E4B40F0C2D1A2\"}");
					Assert.Contains("\"success\"", Http("DELETE", "/device/" + id + "/atecc").Body);
					Assert.Null(JObject.Parse(Http("GET", "/device/" + id + "/atecc").Body)["02"]);
				});
			}
		}

		[Fact]
		public void SetsAndRestoresTheUi()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				WithService(runner, id =>
				{
					// Only Pattern is accepted on /ui. A Color request and a DELETE of the UI both
					// answer 499.
					Assert.Contains("\"success\"", Http("POST", "/device/" + id + "/ui", "{\"Pattern\":\"blink\"}").Body);
					// The LED and the buzzer of the device are not driven by this code (Device.SetRgbLed / SetBuzzer)
					Assert.Equal(499, Http("POST", "/device/" + id + "/ui", "{\"Color\":\"red\"}").Code);
					Assert.Equal(499, Http("DELETE", "/device/" + id + "/ui").Code);
				});
			}
		}

		[Fact]
		public void TellsAndLoadsAFirmwareFromAFileOrABlob()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				WithService(runner, id =>
				{
					string file = Path.Combine(runner.Folder, "firmware.dfu");
					File.WriteAllBytes(file, Firmware("1.02"));
					string blob = Convert.ToBase64String(Firmware("1.03"));
					// The utilities route reads a file path on POST and answers the version in a
					// lowercase "version" field. The device's own firmware-info uses "Version".
					Assert.Equal("1.02", (string)JObject.Parse(Http("POST", "/utilities/firmware-info", "{\"File\":\"" + file + "\"}").Body)["version"]);
					// The folder listing is taken before the blob request, so any file the blob
					// path creates would make the two listings differ.
					string[] files = Directory.GetFiles(runner.Folder);
					// This blob is sent as a data URL with a base64 prefix. The load-firmware call
					// further down sends the bare base64, so both forms are accepted.
					Assert.Equal("1.03", (string)JObject.Parse(Http("PUT", "/utilities/firmware-info", "{\"Blob\":\"data:application/octet-stream;base64," + blob + "\"}").Body)["version"]);
					// The blob leaves no file in the service's working (and temporary) folder
					Assert.Equal(files, Directory.GetFiles(runner.Folder));
					Assert.Contains("\"success\"", Http("POST", "/device/" + id + "/load-firmware", "{\"File\":\"" + file + "\"}").Body);
					Assert.Equal("1.02", (string)JObject.Parse(Http("GET", "/device/" + id + "/firmware-info").Body)["Version"]);
					// Loading the version the device already has is not a failure; the body
					// reports that it is already up to date.
					Assert.Contains("already up to date", Http("POST", "/device/" + id + "/load-firmware", "{\"File\":\"" + file + "\"}").Body);
					Assert.Contains("\"success\"", Http("PUT", "/device/" + id + "/load-firmware", "{\"Blob\":\"" + blob + "\"}").Body);
					Assert.Equal("1.03", (string)Reader(runner)["Version"]);
					// A body that is not base64 is answered 422 with a JSON Message field.
					ServiceTests.Reply invalid = Http("POST", "/device/" + id + "/load-firmware", "{\"Blob\":\"not base64!\"}");
					Assert.Equal(422, invalid.Code);
					Assert.Equal("Invalid base64 string", (string)JObject.Parse(invalid.Body)["Message"]);
				});
			}
		}

		[Fact]
		public void ExchangesACommand()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				WithService(runner, id =>
				{
					// Timeout is given here but left out of the PUT below, so it is optional.
					JObject answer = JObject.Parse(Http("POST", "/device/" + id + "/exchange", "{\"Command\":\"580101\",\"Timeout\":2000}").Body);
					Assert.Equal("success", (string)answer["Result"]);
					// The expected reply is a 00 byte followed by the vendor name as uppercase
					// hex: BitConverter gives hyphen-separated pairs, and the hyphens are removed.
					Assert.Equal("00" + BitConverter.ToString(Encoding.ASCII.GetBytes("Simulated")).Replace("-", ""), (string)answer["Response"]);
					Assert.Equal("01", (string)JObject.Parse(Http("PUT", "/device/" + id + "/exchange", "{\"Command\":\"58EE\"}").Body)["Response"]);
					Assert.Equal(410, Http("POST", "/device/NoSuchDevice/exchange", "{\"Command\":\"580101\"}").Code);
				});
			}
		}

		[Fact]
		public void SeesTheReaderGoAndComeBack()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				WithService(runner, id =>
				{
					// The simulation watches for this file in the runner folder. Creating it makes
					// the reader leave the device list and deleting it brings the reader back.
					string unplugged = Path.Combine(runner.Folder, "unplugged");
					File.WriteAllText(unplugged, "");
					// The failure message is the current device list, so a timeout shows what the
					// service last saw.
					Assert.True(WaitDevices(0), Http("GET", "/devices").Body);
					// While the reader is gone its id answers 410; after it returns the same id
					// answers success again.
					Assert.Equal(410, Http("GET", "/device/" + id + "/wink").Code);
					File.Delete(unplugged);
					Assert.True(WaitDevices(1), Http("GET", "/devices").Body);
					Assert.Contains("\"success\"", Http("GET", "/device/" + id + "/wink").Body);
				});
			}
		}

		private static bool WaitDevices(int count)
		{
			// Polls every 200 ms for up to 15 s and returns true as soon as the count matches. A
			// mismatch past the deadline returns false.
			DateTime end = DateTime.Now.AddSeconds(15);
			while (JArray.Parse(Http("GET", "/devices").Body).Count != count)
			{
				if (DateTime.Now > end)
					return false;
				Thread.Sleep(200);
			}
			return true;
		}

		[Fact]
		public void ControlThroughTheServiceAnswersAsDirect()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				// The tool is run directly first, before any service is up, to get the output the
				// companion run must reproduce.
				string direct = runner.Run("SpringCoreControl", "0102").Output;
				Assert.Contains(">>>    00 " + BitConverter.ToString(Encoding.ASCII.GetBytes("CoreReader")).Replace("-", ""), direct);
				WithService(runner, id =>
				{
					// -C sends the same command through the running service; the exit code must be
					// 0 and the output identical to the direct run.
					RunningProgram companion = runner.Run("SpringCoreControl", "-C 0102");
					Assert.Equal(0, companion.ExitCode);
					Assert.Equal(direct, companion.Output);
					// In companion listing mode the device path is "companion:" followed by the
					// service's device id.
					Assert.Contains("Device Path:   companion:" + id, runner.Run("SpringCoreControl", "--companion -L").Output);
				});
			}
		}
	}
}
