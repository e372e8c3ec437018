/*
 * Drives the SpringCoreRDR program through ProgramRunner and feeds it card UIDs by appending lines
 * to cards.txt in the runner's folder. After the program exits, the tests read the reader state it
 * saved in reader.json. Each test waits for console lines, then ends the run in one of three ways:
 * Enter on standard input, a timing gap, or a file that marks the device as removed. The exit code
 * and output are checked after each run.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
	public class SpringCoreRdrTests
	{
		/// <summary>
		/// Appends rather than overwrites, so a later call adds a card after the ones already
		/// written; each UID goes on its own line ending in \n.
		/// </summary>
		private static void WriteCards(ProgramRunner runner, string cards)
		{
			File.AppendAllText(Path.Combine(runner.Folder, "cards.txt"), cards);
		}

		/// <summary>
		/// The saved state is searched as text for the RdrRunning flag rather than parsed.
		/// </summary>
		private static string State(ProgramRunner runner)
		{
			return File.ReadAllText(Path.Combine(runner.Folder, "reader.json"));
		}

		[Fact]
		public void ShowsTheCardsThenStopsOnEnter()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				// The first card is in cards.txt before the program starts and is reported once
				// the reader is active.
				WriteCards(runner, "04A1B2C3\n");
				RunningProgram p = runner.Start("SpringCoreRDR", "--verbose");
				Assert.True(p.WaitFor("Card inserted, UID=04A1B2C3"), p.Output);
				// The second card is written while the program runs, which shows that lines added
				// later are read too.
				WriteCards(runner, "04D5E6F7\n");
				Assert.True(p.WaitFor("Card inserted, UID=04D5E6F7"), p.Output);
				// A newline on standard input ends the run; WaitExit then waits for the stop
				// sequence and Success to be printed.
				p.Input("\n");
				p.WaitExit();

				Assert.Equal(0, p.ExitCode);
				Assert.Contains("Reader active", p.Output);
				Assert.Contains("Stopping the RDR", p.Output);
				Assert.Contains("Success", p.Output);
				Assert.Contains("\"RdrRunning\": false", State(runner));
			}
		}

		[Fact]
		public void NoStartSendsNoStartAndNoStopLeavesTheReaderRunning()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				WriteCards(runner, "04A1B2C3\n");
				// With --no-start the card already in cards.txt is never reported; the half-second
				// sleep leaves time for a card event that must not come.
				RunningProgram p = runner.Start("SpringCoreRDR", "--no-start --verbose");
				Assert.True(p.WaitFor("Waiting for RDR events"), p.Output);
				Thread.Sleep(500);
				p.Input("\n");
				p.WaitExit();
				Assert.Equal(0, p.ExitCode);
				Assert.DoesNotContain("Starting the RDR", p.Output);
				Assert.DoesNotContain("Card inserted", p.Output);
				Assert.Contains("Stopping the RDR", p.Output);

				// The same runner folder is reused, so this run sees the same cards.txt and
				// reader.json; with --no-stop nothing about stopping or PC/SC is printed, and the
				// state keeps RdrRunning true.
				p = runner.Start("SpringCoreRDR", "--no-stop --verbose");
				Assert.True(p.WaitFor("Card inserted, UID=04A1B2C3"), p.Output);
				p.Input("\n");
				p.WaitExit();
				Assert.Equal(0, p.ExitCode);
				Assert.DoesNotContain("Stopping the RDR", p.Output);
				Assert.DoesNotContain("PC/SC", p.Output);
				Assert.Contains("\"RdrRunning\": true", State(runner));
			}
		}

		[Fact]
		public void MonitorExitsAfterAGapOverTwoSeconds()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram p = runner.Start("SpringCoreRDR", "--monitor --verbose");
				Assert.True(p.WaitFor("Reader active"), p.Output);
				WriteCards(runner, "04A1B2C3\n");
				Assert.True(p.WaitFor("Card inserted, UID=04A1B2C3"), p.Output);
				// Sleeping 2.5 seconds puts the gap between the two cards past the two-second
				// limit, so the second card makes the monitor exit with code 7 and the warning,
				// without any Enter.
				Thread.Sleep(2500);
				WriteCards(runner, "04D5E6F7\n");
				p.WaitExit();

				Assert.Equal(7, p.ExitCode);
				Assert.Contains("WARNING! Elapsed time > 2s", p.Output);
			}
		}

		[Fact]
		public void RemovedReaderEndsTheRun()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram p = runner.Start("SpringCoreRDR", "--verbose");
				Assert.True(p.WaitFor("Reader active"), p.Output);
				// Creating the empty file unplugged while the reader is active makes the program
				// report the device as removed and lost, and end by itself with code 252.
				File.WriteAllText(Path.Combine(runner.Folder, "unplugged"), "");
				p.WaitExit();

				Assert.Equal(256 - 4, p.ExitCode); // ExitCode.DeviceRemoved
				Assert.Contains("Device removed", p.Output);
				Assert.Contains("Device has been lost", p.Output);
			}
		}
	}
}
