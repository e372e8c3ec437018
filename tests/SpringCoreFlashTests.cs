using System;
using System.IO;
using System.Text;
using Xunit;

namespace Tests
{
	/// <summary>
	/// SpringCoreFlash run as a user runs it, with firmware files in the stand-in format (see DirectDevice.Dfu.cs):
	/// "DFU1", load address, content length, then "key=value" metadata ended by 00 and the code.
	/// </summary>
	public class SpringCoreFlashTests
	{
		private static string Firmware(ProgramRunner runner, string name, string version, int codeLength)
		{
			byte[] meta = Encoding.ASCII.GetBytes("product=CoreReader\nversion=" + version + "\n\0");
			string path = Path.Combine(runner.Folder, name);
			using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
			{
				writer.Write(Encoding.ASCII.GetBytes("DFU1"));
				writer.Write(0x08010000u);
				writer.Write((uint)(meta.Length + codeLength));
				writer.Write(meta);
				for (int i = 0; i < codeLength; i++)
					writer.Write((byte)i);
			}
			return path;
		}

		[Fact]
		public void FileMetaPrintsTheMetadataWithoutReader()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				Firmware(runner, "fw.bin", "1.01", 8);
				File.WriteAllText(Path.Combine(runner.Folder, "unplugged"), "");

				RunningProgram p = runner.Run("SpringCoreFlash", "--file-meta fw.bin");
				Assert.Contains("  \"product\": \"CoreReader\",", p.Output);
				Assert.Contains("  \"version\": \"1.01\"", p.Output);
				Assert.Equal(0, p.ExitCode);

				p = runner.Run("SpringCoreFlash", "--file-meta fw.bin -F -E -S");
				Assert.Equal("{ \\\"filename\\\": \\\"fw.bin\\\", \\\"product\\\": \\\"CoreReader\\\", \\\"version\\\": \\\"1.01\\\" }\n", p.Output);
			}
		}

		[Fact]
		public void FileDetailsDumpsTheFile()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				Firmware(runner, "fw.bin", "1.01", 20);
				RunningProgram p = runner.Run("SpringCoreFlash", "--file-details fw.bin");
				Assert.Contains("Load address: 08010000", p.Output);
				Assert.Contains("  version=1.01", p.Output);
				Assert.Contains("Code: 20 bytes at 08010021", p.Output);
				Assert.Contains("  08010031  10111213", p.Output);
			}
		}

		[Fact]
		public void WriteTakesTheFirmwareOnceAndReportsItsVersion()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				Firmware(runner, "fw.bin", "1.01", 8);
				RunningProgram p = runner.Run("SpringCoreFlash", "-f fw.bin");
				Assert.Contains("The new firmware has been written into the device", p.Output);
				Assert.Equal(0, p.ExitCode);

				p = runner.Run("SpringCoreFlash", "-f fw.bin");
				Assert.Contains("The device was already up-to-date", p.Output);

				p = runner.Run("SpringCoreFlash", "-L");
				Assert.Contains("Version:       1.01", p.Output);
			}
		}

		[Fact]
		public void FileThatIsNotFirmwareFails()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				File.WriteAllText(Path.Combine(runner.Folder, "notes.txt"), "not a firmware");
				RunningProgram p = runner.Run("SpringCoreFlash", "-f notes.txt");
				Assert.Contains("Failed to write the firmware!", p.Output);
				Assert.Equal(256 - 40, p.ExitCode);

				p = runner.Run("SpringCoreFlash", "--file-meta notes.txt");
				Assert.Equal(256 - 21, p.ExitCode);
			}
		}

		[Fact]
		public void ReadBackWritesTheRangeOfTheFlashToAFile()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				Firmware(runner, "fw.bin", "1.01", 8);
				runner.Run("SpringCoreFlash", "-f fw.bin");
				RunningProgram p = runner.Run("SpringCoreFlash", "--readback out.bin --begin 08010020 --end 0801002B");
				Assert.Equal(0, p.ExitCode);
				Assert.Equal(new byte[] { 0, 0, 1, 2, 3, 4, 5, 6, 7, 0xFF, 0xFF }, File.ReadAllBytes(Path.Combine(runner.Folder, "out.bin")));
			}
		}

		[Fact]
		public void ContextShowsTheBootloaderAndResetDfuStartsIt()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				RunningProgram p = runner.Run("SpringCoreFlash", "-c");
				Assert.Contains("Bootloader running: no", p.Output);
				Assert.Contains("01020000000000000000", p.Output);

				Assert.Equal(0, runner.Run("SpringCoreFlash", "-r").ExitCode);
				p = runner.Run("SpringCoreFlash", "-c");
				Assert.Contains("Bootloader running: yes", p.Output);
			}
		}

		[Fact]
		public void ReflashMakesTheSameImageWrittenAgain()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				Firmware(runner, "fw.bin", "1.01", 8);
				runner.Run("SpringCoreFlash", "-f fw.bin");
				Assert.Equal(0, runner.Run("SpringCoreFlash", "--reflash").ExitCode);
				Assert.Contains("Firmware valid: no", runner.Run("SpringCoreFlash", "-c").Output);

				RunningProgram p = runner.Run("SpringCoreFlash", "-f fw.bin");
				Assert.Contains("The new firmware has been written into the device", p.Output);
				Assert.Contains("Firmware valid: yes", runner.Run("SpringCoreFlash", "-c").Output);
			}
		}

		[Fact]
		public void NoForceResetLeavesTheBootloaderAndForceResetStartsTheFirmware()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				Firmware(runner, "fw.bin", "1.01", 8);
				Firmware(runner, "fw2.bin", "1.02", 8);
				runner.Run("SpringCoreFlash", "-f fw.bin --no-force-reset");
				RunningProgram p = runner.Run("SpringCoreFlash", "-c");
				Assert.Contains("Bootloader running: yes", p.Output);
				Assert.Contains("Firmware end: 08010029", p.Output);

				runner.Run("SpringCoreFlash", "--dont-force-reset -f fw2.bin -R");
				Assert.Contains("Bootloader running: no", runner.Run("SpringCoreFlash", "-c").Output);
			}
		}
	}
}
