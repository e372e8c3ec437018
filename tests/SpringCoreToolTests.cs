/*
 * Drives SpringCoreTool in groups of jobs: information and registers, blanking and defaults, date
 * and time, seals, and key authentication. What one job writes to the reader is read by later jobs
 * in the same test, so the order of steps in each test matters. Seals come from three sources: a
 * key file, a SealServer process started on a free port, and a SAM key made with SpringCoreSE. RSA
 * key pairs come from openssl through SpringCoreSETests.OpenSsl.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
	/// <summary>
	/// SpringCoreTool (003) run as a user runs it, one test per group of jobs; key pairs are made with openssl.
	/// </summary>
	public class SpringCoreToolTests
	{
		/// <summary>
		/// Passed to -A as the key that opens the session for change-key and change-pass on a
		/// reader that still has its blank keys.
		/// </summary>
		private const string BlankKey = "00000000000000000000000000000000";

		private static RunningProgram Tool(ProgramRunner runner, string arguments)
		{
			return runner.Run("SpringCoreTool", arguments);
		}

		/// <summary>
		/// The exit code is checked first, with the output as the message, so a failure shows what
		/// the tool printed; text defaults to "Success", but callers pass other markers such as
		/// "Seal OK".
		/// </summary>
		private static void AssertSuccess(RunningProgram p, string text = "Success")
		{
			Assert.True(p.ExitCode == 0, p.Output);
			Assert.Contains(text, p.Output);
		}

		/// <summary>
		/// Every failure checked through this helper must end with code 244; the no-reader case,
		/// which ends with 226, is checked directly.
		/// </summary>
		private static void AssertFailure(RunningProgram p, string text)
		{
			Assert.Contains(text, p.Output);
			Assert.Equal(244, p.ExitCode);
		}

		/* An RSA key pair in priv.pem / pub.pem */
		private static void MakeKeyPair(ProgramRunner runner)
		{
			SpringCoreSETests.OpenSsl(runner, "genrsa -out priv.pem 2048");
			SpringCoreSETests.OpenSsl(runner, "rsa -in priv.pem -pubout -out pub.pem");
		}

		[Fact]
		public void InformationJobsShowTheReader()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				AssertSuccess(Tool(runner, "self-test"));
				Assert.Equal("serno=5C000001", Tool(runner, "serno").Output.Trim());
				Assert.Contains("SerialNumber=5C000001", Tool(runner, "infos").Output);
				Assert.Equal("CoreReader", (string)JObject.Parse(Tool(runner, "infos --json").Output)["ProductName"]);
				Assert.Contains("Voltage=4.02", Tool(runner, "battery").Output);
				Assert.Contains("HasBattery=1", Tool(runner, "bootloader").Output);

				AssertSuccess(Tool(runner, "reset"));
				// Two resets give RESET_COUNT=2; with --no-names the same counter is keyed by its
				// number "00" in the JSON.
				AssertSuccess(Tool(runner, "reset"));
				Assert.Contains("RESET_COUNT=2", Tool(runner, "stats").Output);
				Assert.Equal(2, (int)JObject.Parse(Tool(runner, "stats --no-names --json").Output)["00"]);

				AssertSuccess(Tool(runner, "lock-seal"));
				// After lock-seal the fuse register reads 08: -n names it, and without -n it is
				// shown by its number FF.
				Assert.Equal("FUSE_REGISTER_ID=08", Tool(runner, "dump-consts -n").Output.Trim());
				Assert.Equal("FF=08", Tool(runner, "dump-consts").Output.Trim());
				// SpringCoreControl sends a raw command, and its effect is read back through
				// dump-config and dump-templates.
				AssertSuccess(runner.Run("SpringCoreControl", "0D0200CAFE"));
				Assert.Equal("CONFIG_REGISTER_ID=CAFE", Tool(runner, "dump-config -n").Output.Trim());
				AssertSuccess(runner.Run("SpringCoreControl", "0D0302BEEF"));
				Assert.Equal("0302=BEEF", Tool(runner, "dump-templates -n").Output.Trim());
			}
		}

		[Fact]
		public void BlankDefaultsFusesAndPowerJobs()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				AssertSuccess(Tool(runner, "apply"));
				AssertSuccess(Tool(runner, "shutdown"));
				AssertSuccess(Tool(runner, "wink"));
				// After blank-stats, stats prints nothing.
				AssertSuccess(Tool(runner, "blank-stats"));
				Assert.Equal("", Tool(runner, "stats").Output.Trim());

				// The configuration saved as out-of-factory comes back with load-defaults
				runner.Run("SpringCoreControl", "0D0201AA");
				// save-defaults stores the configuration holding 01=AA; the next control command
				// changes it, and load-defaults brings 01=AA back.
				AssertSuccess(Tool(runner, "save-defaults"));
				runner.Run("SpringCoreControl", "0D0201BB");
				AssertSuccess(Tool(runner, "load-defaults"));
				Assert.Equal("01=AA", Tool(runner, "dump-config").Output.Trim());

				// Locked defaults can't be saved again until unlock
				AssertSuccess(Tool(runner, "lock-defaults"));
				// lock-defaults makes save-defaults fail until unlock; lock-all then shows FF in
				// the fuse register.
				AssertFailure(Tool(runner, "save-defaults"), "Failed!");
				AssertSuccess(Tool(runner, "lock-consts"));
				AssertSuccess(Tool(runner, "lock-all"));
				Assert.Equal("FF=FF", Tool(runner, "dump-consts").Output.Trim());
				AssertSuccess(Tool(runner, "unlock"));
				AssertSuccess(Tool(runner, "save-defaults"));

				// blank keeps the serial number, blank-serno and blank-all don't
				AssertSuccess(Tool(runner, "blank"));
				// blank empties the configuration but keeps the serial number; blank-serno clears
				// it, so serno prints "serno=" with nothing after.
				Assert.Equal("", Tool(runner, "dump-config").Output.Trim());
				Assert.Equal("serno=5C000001", Tool(runner, "serno").Output.Trim());
				AssertSuccess(Tool(runner, "blank-serno"));
				Assert.Equal("serno=", Tool(runner, "serno").Output.Trim());
				AssertSuccess(Tool(runner, "blank-all"));
			}
		}

		[Fact]
		public void DateTimeSetIsReadBack()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				AssertSuccess(Tool(runner, "datetime-set --date=2030-05-06 --time=07:08:09 --utc"));
				// Only hours and minutes are compared, since the seconds move between set and get.
				Assert.StartsWith("datetime=2030-05-06 07:08:", Tool(runner, "datetime-get --utc").Output);
				// Only --time is given, so the date set before is kept.
				AssertSuccess(Tool(runner, "datetime-set --time=1:02 --utc"));
				Assert.StartsWith("datetime=2030-05-06 01:02:", Tool(runner, "datetime-get -u").Output);

				// Local time in, local time out
				AssertSuccess(Tool(runner, "datetime-set --date=2024-01-10 --time=12:00"));
				Assert.StartsWith("datetime=2024-01-10 12:00:", Tool(runner, "datetime-get").Output);
				// The same local noon converted to UTC predicts what datetime -u prints; in a zone
				// at UTC+1 the expected text has 11:00.
				DateTime utc = new DateTime(2024, 1, 10, 12, 0, 0, DateTimeKind.Local).ToUniversalTime();
				Assert.StartsWith(string.Format("datetime={0:yyyy-MM-dd HH:mm}:", utc), Tool(runner, "datetime -u").Output);
			}
		}

		[Fact]
		public void SealsFromKeyFiles()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				MakeKeyPair(runner);
				AssertSuccess(Tool(runner, "seal-subject subject.bin"));
				// seal-subject -d prints the subject the seal covers, on its first line.
				Assert.Equal("subject=O=Simulated,OU=CoreReader,CN=5C000001", Tool(runner, "seal-subject -d").Output.Split('\n')[0].Trim());
				// The seal is made over subject.bin with priv.pem and checked with pub.pem;
				// passing subject.bin as its own seal fails.
				AssertSuccess(Tool(runner, "seal-create-file subject.bin seal.bin --key-file=priv.pem"));
				AssertSuccess(Tool(runner, "seal-verify-file subject.bin seal.bin --key-file=pub.pem"), "Seal OK");
				AssertFailure(Tool(runner, "seal-verify-file subject.bin subject.bin --key-file=pub.pem"), "Seal is invalid");

				// No seal is stored yet, so verifying the device reports it missing.
				AssertFailure(Tool(runner, "seal-verify --key-file=pub.pem"), "Seal missing -- the device is not genuine");
				AssertSuccess(Tool(runner, "seal-set seal.bin"));
				// seal-get -d prints the stored seal as uppercase hex with no separators.
				Assert.Contains("seal=" + BitConverter.ToString(File.ReadAllBytes(Path.Combine(runner.Folder, "seal.bin"))).Replace("-", ""), Tool(runner, "seal-get -d").Output);
				AssertSuccess(Tool(runner, "seal-get read.bin"));
				// The seal read back into read.bin must be the exact bytes stored from seal.bin.
				Assert.Equal(File.ReadAllBytes(Path.Combine(runner.Folder, "seal.bin")), File.ReadAllBytes(Path.Combine(runner.Folder, "read.bin")));
				AssertSuccess(Tool(runner, "seal-verify --key-file=pub.pem"), "Seal OK -- The device is genuine");

				// The built-in key is absent: seal-create refuses its own seal
				AssertFailure(Tool(runner, "seal-create --key-file=priv.pem"), "The computed Seal is invalid");

				// With the seal locked, seal-erase fails until unlock; once erased, the seal is
				// missing again.
				AssertSuccess(Tool(runner, "lock-seal"));
				AssertFailure(Tool(runner, "seal-erase"), "Failed to erase the Seal");
				AssertSuccess(Tool(runner, "unlock"));
				AssertSuccess(Tool(runner, "seal-erase"));
				AssertFailure(Tool(runner, "seal-verify --key-file=pub.pem"), "Seal missing");
			}
		}

		[Fact]
		public void SealsFromTheSigningServer()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				MakeKeyPair(runner);
				// Binding to port 0 lets the system choose a free port, which is read back and
				// released so that SealServer can be started on it.
				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				int port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
				// SealServer takes the port, the login, the password and the private key it signs
				// with.
				RunningProgram server = runner.Start("SealServer", port + " factory s3cret priv.pem");
				try
				{
					Assert.True(server.WaitFor("Listening on"), server.Output);
					// The options end with --password= so that each call can append a password:
					// s3cret is accepted and wrong is refused.
					string options = " --url=http://127.0.0.1:" + port + "/ --login=factory --password=";

					RunningProgram test = Tool(runner, "seal-create-server-test" + options + "s3cret");
					AssertSuccess(test);
					// The test signature is 512 hex digits, that is 256 bytes, the size of a
					// 2048-bit RSA signature.
					Assert.Matches("^[0-9A-F]{512}$", test.Output.Split('\n')[0].Trim());
					AssertFailure(Tool(runner, "seal-create-server-test" + options + "wrong"), "Failed to invoke the remote Seal signature service");

					AssertSuccess(Tool(runner, "seal-create-server" + options + "s3cret --factory-id=3 --batch-num=B1"));
					// The seal the server made verifies with pub.pem, so it was signed with
					// priv.pem.
					AssertSuccess(Tool(runner, "seal-verify --key-file=pub.pem"), "Seal OK -- The device is genuine");
				}
				finally
				{
					// Killed in finally so the server does not outlive a failing assertion.
					server.Kill();
				}
			}
		}

		[Fact]
		public void SealsFromTheSamInThePcscReader()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				// SAM RSA key 1 is generated and its public key saved to sam.pem, which later
				// verifies the seal offline.
				AssertSuccess(runner.Run("SpringCoreSE", "samav-rsa 1 genkey"));
				AssertSuccess(runner.Run("SpringCoreSE", "samav-rsa 1 getpub sam.pem"));

				// The reader pattern is quoted so that, space included, it reaches the tool as one
				// argument.
				AssertSuccess(Tool(runner, "seal-create-sam-test \"--reader=*Contact *\""));
				AssertSuccess(Tool(runner, "seal-create-sam \"--reader=*Contact *\""));
				// The seal made without --key-index verifies with SAM key 1 and with sam.pem; key
				// index 0 neither verifies it nor signs.
				AssertSuccess(Tool(runner, "seal-verify-sam \"--reader=*Contact *\" --key-index=1"), "Seal OK -- The device is genuine");
				AssertSuccess(Tool(runner, "seal-verify --key-file=sam.pem"), "Seal OK -- The device is genuine");
				AssertFailure(Tool(runner, "seal-verify-sam \"--reader=*Contact *\" --key-index=0"), "The Seal is invalid");
				AssertFailure(Tool(runner, "seal-create-sam \"--reader=*Contact *\" --key-index=0"), "Failed to compute the Seal using the SAM");

				RunningProgram noReader = Tool(runner, "seal-create-sam");
				// Without --reader the tool looks for its default pattern, which no reader here
				// matches, and ends with 226.
				Assert.Contains("No PC/SC reader matching \"SpringCard*Contact *\"", noReader.Output);
				Assert.Equal(226, noReader.ExitCode);
			}
		}

		[Fact]
		public void KeysAuthenticateAndChange()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				MakeKeyPair(runner);
				// A fresh reader holds blank keys; by default the given key is diversified with the serial number
				AssertSuccess(Tool(runner, "auth-key user BLANK --no-div"), "Authenticated OK");
				AssertFailure(Tool(runner, "auth-key user BLANK"), "Authentication failed");

				// A key change needs an authenticated session; the new key is the one that authenticates next time
				AssertFailure(Tool(runner, "change-key user 00112233445566778899AABBCCDDEEFF"), "Change key failed");
				AssertSuccess(Tool(runner, "change-key user 00112233445566778899AABBCCDDEEFF -A " + BlankKey), "Change key OK");
				// The new key then works diversified but not with --no-div, so the stored key is
				// the diversified form of the given one.
				AssertSuccess(Tool(runner, "auth-key user 00112233445566778899AABBCCDDEEFF"), "Authenticated OK");
				AssertFailure(Tool(runner, "auth-key user 00112233445566778899AABBCCDDEEFF --no-div"), "Authentication failed");

				// change-pass sets admin's key from a passphrase; only the same phrase
				// authenticates afterwards.
				AssertSuccess(Tool(runner, "change-pass admin \"open sesame\" -A " + BlankKey), "Change key OK");
				AssertSuccess(Tool(runner, "auth-pass admin \"open sesame\""), "Authenticated OK");
				AssertFailure(Tool(runner, "auth-pass admin sesame"), "Authentication failed");

				// SHA-256("open sesame")[0..16], then HMAC-SHA256 over 01 || serial number || key select, [0..16]
				RunningProgram key = Tool(runner, "pass-to-key admin \"open sesame\"");
				// The first line of output is the derived key in 32 hex digits; it authenticates
				// with --no-div, so pass-to-key already includes the diversification.
				string derived = key.Output.Split('\n')[0].Trim();
				Assert.Matches("^[0-9A-F]{32}$", derived);
				AssertSuccess(Tool(runner, "auth-key admin " + derived + " --no-div"), "Authenticated OK");

				// ECDH authentication accepts BLANK for user and refuses the 64-digit value given
				// for admin.
				AssertSuccess(Tool(runner, "auth-ecdh user BLANK"), "Authenticated OK");
				AssertFailure(Tool(runner, "auth-ecdh admin " + new string('0', 64)), "Authentication failed");

				// The reader holds a factory key only where its state gives it one (FactoryPublicKey of reader.json)
				AssertFailure(Tool(runner, "auth-factory --key-file=priv.pem"), "Authentication failed");
				string stateFile = Path.Combine(runner.Folder, "reader.json");
				JObject state = JObject.Parse(File.ReadAllText(stateFile));
				// FactoryPublicKey gets the base64 body of pub.pem: the marker lines are dropped
				// and the rest is joined without newlines.
				state["FactoryPublicKey"] = string.Concat(File.ReadAllLines(Path.Combine(runner.Folder, "pub.pem")).Where(l => !l.StartsWith("-----")));
				File.WriteAllText(stateFile, state.ToString());
				SpringCoreSETests.OpenSsl(runner, "genrsa -out other.pem 2048");
				// Without --key-file the factory key fails; only priv.pem matches, and the second
				// key other.pem fails.
				AssertFailure(Tool(runner, "auth-factory"), "Authentication failed");
				AssertSuccess(Tool(runner, "auth-factory --key-file=priv.pem"), "Authenticated OK");
				AssertFailure(Tool(runner, "auth-factory --key-file=other.pem"), "Authentication failed");
				AssertSuccess(Tool(runner, "auth-reset"));
			}
		}

		[Fact]
		public void KeyOfTheWrongLengthIsRefused()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				// 0102 is two bytes, so the key is refused before any authentication is tried.
				RunningProgram p = Tool(runner, "auth-key user 0102");
				Assert.Contains("The key shall be a 16-byte value (32 hex chars)", p.Output);
				Assert.DoesNotContain("Authenticated OK", p.Output);
			}
		}
	}
}
