using System.IO;
using Xunit;

namespace Tests
{
	public class SpringCoreControlTests
	{
		[Fact]
		public void ListShowsTheReaderAndListDetailsItsIdentityAndPath()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram p = runner.Run("SpringCoreControl", "-l");
				Assert.Contains("Found 1 possibly SpringCore compliant device(s):", p.Output);
				Assert.Contains("\t0: Simulated CoreReader", p.Output);
				Assert.DoesNotContain("Serial Number", p.Output);

				p = runner.Run("SpringCoreControl", "-L");
				Assert.Contains("Serial Number: 5C000001", p.Output);
				Assert.Contains("Version:       1.00", p.Output);
				Assert.Contains("Hardware:      SIM-CORE-1", p.Output);
				Assert.Contains("Firmware:      sim-core", p.Output);
				Assert.Contains("Device Path:   usb:5C000001", p.Output);
			}
		}

		[Fact]
		public void CommandWrittenRegisterIsReadByTheNextRun()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram write = runner.Run("SpringCoreControl", "0D0201CAFE");
				Assert.Contains("<<< 58 0D0201CAFE", write.Output);
				Assert.Contains(">>>    00", write.Output);
				Assert.Equal(0, write.ExitCode);

				RunningProgram read = runner.Run("SpringCoreControl", "0C0201");
				Assert.Contains(">>>    00 CAFE", read.Output);
				Assert.Contains("Success", read.Output);
			}
		}

		[Fact]
		public void ClassOptionSendsToAnotherClass()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram start = runner.Run("SpringCoreControl", "A3 -c 52");
				Assert.Contains("<<< 52 A3", start.Output);
				Assert.Contains(">>>    00", start.Output);
				Assert.Contains("\"RdrRunning\": true", File.ReadAllText(Path.Combine(runner.Folder, "reader.json")));
			}
		}

		[Fact]
		public void TextOptionPrintsTheReplyAsText()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram p = runner.Run("SpringCoreControl", "0102 -t");
				Assert.Contains(">>>    00 436F7265526561646572", p.Output);
				Assert.Contains("       CoreReader", p.Output);
			}
		}

		[Fact]
		public void NotHexEndsWithWrongFormat()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram p = runner.Run("SpringCoreControl", "--verbose 01XY");
				Assert.Contains("Wrong format!", p.Output);
				Assert.Contains("Invalid data on command line", p.Output);
				Assert.DoesNotContain("<<<", p.Output);
			}
		}

		[Fact]
		public void ShortVerboseWithoutLevelKeepsTheNextArgument()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				Assert.Contains("<<< 58 0101", runner.Run("SpringCoreControl", "-v 0101").Output);
				Assert.Contains("<<< 58 0101", runner.Run("SpringCoreControl", "0101 -v").Output);
			}
		}

		[Fact]
		public void HelpShowsBannerAndUsage()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram p = runner.Run("SpringCoreControl", "-h");
				Assert.Contains("|__   | . |  _| |   | . |   --| . |  _| -_|   --| . |   |  _|  _| . | |", p.Output);
				Assert.Contains("SpringCoreControl <PAYLOAD> [OPTIONS]", p.Output);
				Assert.Contains("-c --class <CLASS>", p.Output);
				Assert.Contains("COMMON OPTIONS:", p.Output);
			}
		}

		[Fact]
		public void BenchPrintsTimingAndStatistics()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram p = runner.Run("SpringCoreControl", "-b 0101");
				Assert.Contains("Time elapsed       : ", p.Output);
				Assert.Contains("Commands/Responses : 1", p.Output);
				Assert.Contains("Bytes sent         : 3", p.Output);
				Assert.Contains("Bytes received     : 10", p.Output);
				Assert.Contains("Max response time  : ", p.Output);
			}
		}

		[Fact]
		public void UnpluggedReaderIsNotFound()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				File.WriteAllText(Path.Combine(runner.Folder, "unplugged"), "");
				RunningProgram p = runner.Run("SpringCoreControl", "0101");
				Assert.Contains("No SpringCore device found!", p.Output);
				Assert.DoesNotContain("<<<", p.Output);
			}
		}

		[Fact]
		public void AdminAuthenticationChecksTheKey()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram good = runner.Run("SpringCoreControl", "-A 00000000000000000000000000000000 0101");
				Assert.Contains(">>>    00", good.Output);

				RunningProgram bad = runner.Run("SpringCoreControl", "-A 00000000000000000000000000000001 0101");
				Assert.Contains("Authentication failed", bad.Output);
				Assert.DoesNotContain("<<<", bad.Output);
			}
		}
	}
}
