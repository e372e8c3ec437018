using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
	/// <summary>
	/// SpringCoreConfig run as a user runs it, with configuration files in the stand-in form (see ConfigData.cs).
	/// </summary>
	public class SpringCoreConfigTests
	{
		private const string Registers = "\"Registers\": { \"0201\": \"0A0B\", \"0202\": \"48656C6C6F\" }";

		/* PKCS#1 RSAPrivateKey DER in hex, made by openssl */
		private static string RsaKeyHex()
		{
			ProcessStartInfo info = new ProcessStartInfo("openssl", "genrsa -traditional 1024");
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			using (Process p = Process.Start(info))
			{
				string pem = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				string body = pem.Replace("-----BEGIN RSA PRIVATE KEY-----", "").Replace("-----END RSA PRIVATE KEY-----", "").Replace("\n", "");
				return BitConverter.ToString(Convert.FromBase64String(body)).Replace("-", "");
			}
		}

		private static void WriteFile(ProgramRunner runner, string name, string text)
		{
			File.WriteAllText(Path.Combine(runner.Folder, name), text);
		}

		[Fact]
		public void FileWritesKeysCertificatesAndRegistersAfterTheDefaults()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				WriteFile(runner, "config.json", "{ " + Registers + ","
					+ " \"SamAvKeys\": { \"01\": \"00112233445566778899AABBCCDDEEFF\" },"
					+ " \"SamAvRsaKeys\": { \"00\": \"" + RsaKeyHex() + "\" },"
					+ " \"AteccKeys\": { \"02\": \"C9AFA9D845BA75166B5C215767B1D6934E50C3DB36E89B127B8A622B120F6721\" },"
					+ " \"Certificates\": { \"03\": \"3003020101\" } }");
				runner.Run("SpringCoreConfig", "-w 0210=1234");

				RunningProgram p = runner.Run("SpringCoreConfig", "-f config.json");
				Assert.Contains("Loading default config", p.Output);
				Assert.Contains("\t01=00112233445566778899AABBCCDDEEFF", p.Output);
				Assert.Contains("\t00=3082", p.Output);
				Assert.Contains("\t02=C9AFA9D8", p.Output);
				Assert.Contains("\t03=3003020101", p.Output);
				Assert.Contains("\t0202=48656C6C6F", p.Output);
				Assert.Equal(0, p.ExitCode);

				p = runner.Run("SpringCoreConfig", "-d config");
				Assert.Equal("0201=0A0B\n0202=48656C6C6F\nSuccess\n", p.Output);
			}
		}

		[Fact]
		public void BareFileWithKeepAndNoResetKeepsRegistersAndBootloader()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				WriteFile(runner, "reader.multiconf", "{ " + Registers + " }");
				runner.Run("SpringCoreConfig", "-w 0210=1234");
				runner.Run("SpringCoreFlash", "-r");

				RunningProgram p = runner.Run("SpringCoreConfig", "reader.multiconf -k -n");
				Assert.DoesNotContain("Loading default config", p.Output);
				Assert.Contains("0210=1234", runner.Run("SpringCoreConfig", "-r 0210").Output);
				Assert.Contains("Bootloader running: yes", runner.Run("SpringCoreFlash", "-c").Output);

				runner.Run("SpringCoreConfig", "-f reader.multiconf");
				Assert.Contains("Bootloader running: no", runner.Run("SpringCoreFlash", "-c").Output);
			}
		}

		[Fact]
		public void UrlIsDownloadedAndWritten()
		{
			using (ProgramRunner runner = new ProgramRunner())
			using (HttpListener listener = new HttpListener())
			{
				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				int port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
				listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
				listener.Start();
				Thread server = new Thread(() =>
				{
					try
					{
						for (;;)
						{
							HttpListenerContext context = listener.GetContext();
							if (context.Request.Url.AbsolutePath == "/config.json")
							{
								byte[] body = Encoding.UTF8.GetBytes("{ " + Registers + " }");
								context.Response.OutputStream.Write(body, 0, body.Length);
							}
							else
							{
								context.Response.StatusCode = 404;
							}
							context.Response.Close();
						}
					}
					catch (Exception)
					{
						// The listener was closed
					}
				});
				server.IsBackground = true;
				server.Start();

				RunningProgram p = runner.Run("SpringCoreConfig", "-u http://127.0.0.1:" + port + "/config.json");
				Assert.Contains("\t0201=0A0B", p.Output);
				Assert.Equal(0, p.ExitCode);
				Assert.Contains("0202=48656C6C6F", runner.Run("SpringCoreConfig", "-r 0202").Output);

				p = runner.Run("SpringCoreConfig", "-u http://127.0.0.1:" + port + "/missing.json");
				Assert.Contains("Failed to download from http://127.0.0.1:" + port + "/missing.json", p.Output);
				Assert.Equal(256 - 20, p.ExitCode);
			}
		}

		[Fact]
		public void RegisterWrittenIsReadByTheNextRun()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				runner.Run("SpringCoreConfig", "-w 0203=Hi -t");
				Assert.Contains("0203=Hi", runner.Run("SpringCoreConfig", "-r 0203 -t").Output);
				Assert.Contains("0203=4869", runner.Run("SpringCoreConfig", "-r 0203").Output);

				RunningProgram p = runner.Run("SpringCoreConfig", "-r 0299");
				Assert.Contains("0299=\n", p.Output);
				Assert.Contains("0299=\n", runner.Run("SpringCoreConfig", "-r 0299 -F").Output);

				foreach (string bad in new[] { "0203", "0203=ABC" })
				{
					p = runner.Run("SpringCoreConfig", "-w " + bad);
					Assert.Contains("Invalid argument", p.Output);
					Assert.Equal(256 - 1, p.ExitCode);
				}
				Assert.Contains("0203=4869", runner.Run("SpringCoreConfig", "-r 0203").Output);
			}
		}

		[Fact]
		public void DumpShowsOneSection()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				foreach (string register in new[] { "0105=01", "0201=02", "0301=03", "0401=04", "FFFF=05" })
					runner.Run("SpringCoreConfig", "-w " + register);

				Assert.Equal("0105=01\nSuccess\n", runner.Run("SpringCoreConfig", "-d const").Output);
				Assert.Equal("0201=02\nSuccess\n", runner.Run("SpringCoreConfig", "-d config").Output);
				Assert.Equal("0301=03\nSuccess\n", runner.Run("SpringCoreConfig", "-d template").Output);
				Assert.Equal("0401=04\nSuccess\n", runner.Run("SpringCoreConfig", "-d stats").Output);
				Assert.Equal("0301=03\nSuccess\n", runner.Run("SpringCoreConfig", "-d 3").Output);
				Assert.Equal("FFFF=05\nSuccess\n", runner.Run("SpringCoreConfig", "-d 255").Output);
				Assert.Equal("0105=01\n0201=02\n0301=03\n0401=04\nSuccess\n", runner.Run("SpringCoreConfig", "-d all").Output);
				Assert.Contains("Invalid argument", runner.Run("SpringCoreConfig", "-d everything").Output);
			}
		}

		[Fact]
		public void PnNvmIsWrittenReadAndErased()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				WriteFile(runner, "pn.xml", "<?xml version=\"1.0\"?><E2PROMmapping><r regionName=\"ProductionData\"/>"
					+ "<r regionName=\"SystemConfiguration\"><b dataValue=\"0x01\"/><b dataValue=\"0xA5\"/></r>"
					+ "<r regionName=\"RegisterValuePair\"><p protocolIndex=\"0x00\"><x registerLogicalAddress=\"0x10\" registerValue=\"0x00112233\"/></p></r>"
					+ "</E2PROMmapping>");

				RunningProgram p = runner.Run("SpringCoreConfig", "-W pn.xml");
				Assert.Contains(">>>    00\n", p.Output);
				Assert.Equal(0, p.ExitCode);

				p = runner.Run("SpringCoreConfig", "-R");
				Assert.Contains("E10001A5", p.Output);
				Assert.Contains("090000011000112233FFFF\n", p.Output);

				Assert.Contains(">>>    00\n", runner.Run("SpringCoreConfig", "-E").Output);
				Assert.Contains(">>>    03\n", runner.Run("SpringCoreConfig", "-R").Output);
			}
		}

		[Fact]
		public void BadConfigurationFilesEndWithTheirMessage()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				WriteFile(runner, "bad.json", "Registers: 0201");
				RunningProgram p = runner.Run("SpringCoreConfig", "-f bad.json");
				Assert.Contains("Content of file bad.json is invalid", p.Output);
				Assert.Equal(256 - 21, p.ExitCode);

				WriteFile(runner, "slot.json", "{ \"AteccKeys\": { \"0E\": \"01\" } }");
				p = runner.Run("SpringCoreConfig", "-f slot.json");
				Assert.Contains("Forbidden ATECC key number 0E", p.Output);
				Assert.Equal(256 - 22, p.ExitCode);
			}
		}
	}
}
