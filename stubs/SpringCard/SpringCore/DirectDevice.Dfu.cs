// Stand-in for the DFU (firmware upgrade) helper of SpringCard.SpringCore.Direct.DirectDevice (device.Dfu.X and the
// static DirectDevice.DFUI helpers), acting on the firmware and bootloader of the simulated reader.
//
// The maker's firmware file format is not available; this stand-in reads the plainest one carrying what the callers
// read (all numbers little-endian):
//   offset 0   4 bytes   "DFU1"
//   offset 4   4 bytes   load address
//   offset 8   4 bytes   length of the content
//   offset 12  content   metadata: UTF-8 lines "key=value" (product=..., version=...) ended by one 00 byte,
//                        then the code, loaded at (load address + offset of the code in the content)
// The bootloader context (ReadContext, DumpContext) is 10 bytes: bootloader version, flags (bit 0: the bootloader
// runs, bit 1: the firmware is valid), the first and the end (exclusive) address of the firmware.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using SpringCard.LibCs;
using SpringCard.SpringCore.Direct.Simulator;

namespace SpringCard.SpringCore.Direct
{
	public partial class DirectDevice
	{
		private DFUI dfu;

		public DFUI Dfu
		{
			get
			{
				if (dfu == null)
					dfu = new DFUI(this);
				return dfu;
			}
		}

		public partial class DFUI
		{
			public enum DfuPart
			{
				All
			}

			private static readonly byte[] Magic = Encoding.ASCII.GetBytes("DFU1");
			private const int HeaderLength = 12;
			private const int ContextLength = 10;

			internal readonly DirectDevice device;

			internal DFUI(DirectDevice device)
			{
				this.device = device;
			}

			/* The file holds one part, which is the part "All" */
			public static bool FindDfuPart(byte[] file, DfuPart part, out uint address, out byte[] content)
			{
				address = 0;
				content = null;
				if ((file == null) || (file.Length < HeaderLength))
					return false;
				for (int i = 0; i < Magic.Length; i++)
					if (file[i] != Magic[i])
						return false;
				uint length = BitConverter.ToUInt32(file, 8);
				if (length != file.Length - HeaderLength)
					return false;
				address = BitConverter.ToUInt32(file, 4);
				content = new byte[length];
				Array.Copy(file, HeaderLength, content, 0, length);
				return true;
			}

			public static bool ContentIsValid(byte[] firmware)
			{
				uint address;
				byte[] content;
				return FindDfuPart(firmware, DfuPart.All, out address, out content);
			}

			/* The metadata of a whole file, as the JSON text of GetDfuMeta */
			public static bool GetMetas(byte[] firmware, out byte[] metas)
			{
				uint address;
				byte[] content;
				metas = null;
				if (!FindDfuPart(firmware, DfuPart.All, out address, out content))
					return false;
				metas = Encoding.UTF8.GetBytes(GetDfuMeta(content));
				return true;
			}

			/* The header and the whole file, which is what Write takes */
			public bool LoadFromFile(string fileName, out byte[] dfuHeader, out byte[] firmware)
			{
				dfuHeader = null;
				firmware = File.ReadAllBytes(fileName);
				if (!ContentIsValid(firmware))
					return false;
				dfuHeader = new byte[HeaderLength];
				Array.Copy(firmware, dfuHeader, HeaderLength);
				return true;
			}

			/* Offset of the code in the content: just after the 00 that ends the metadata (0 when there is none) */
			private static int CodeOffset(byte[] content)
			{
				int end = Array.IndexOf(content, (byte)0x00);
				return (end < 0) ? 0 : end + 1;
			}

			private static List<KeyValuePair<string, string>> Metas(byte[] content)
			{
				List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
				int codeOffset = CodeOffset(content);
				if (codeOffset == 0)
					return result;
				foreach (string line in Encoding.UTF8.GetString(content, 0, codeOffset - 1).Split('\n'))
				{
					int eq = line.IndexOf('=');
					if (eq > 0)
						result.Add(new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
				}
				return result;
			}

			private static string Meta(byte[] content, string key)
			{
				foreach (KeyValuePair<string, string> meta in Metas(content))
					if (meta.Key == key)
						return meta.Value;
				return null;
			}

			public static string GetDfuMeta(byte[] content)
			{
				return GetDfuMeta(content, null);
			}

			/* The metadata as a JSON object, the file name first when given */
			public static string GetDfuMeta(byte[] content, string fileName)
			{
				JObject json = new JObject();
				if (fileName != null)
					json["filename"] = fileName;
				foreach (KeyValuePair<string, string> meta in Metas(content))
					json[meta.Key] = meta.Value;
				return json.ToString();
			}

			public static bool DumpDfuDetails(byte[] file)
			{
				uint address;
				byte[] content;
				if (!FindDfuPart(file, DfuPart.All, out address, out content))
					return false;
				int codeOffset = CodeOffset(content);
				Console.WriteLine("Load address: {0:X08}", address);
				Console.WriteLine("Content: {0} bytes", content.Length);
				Console.WriteLine("Metadata:");
				foreach (KeyValuePair<string, string> meta in Metas(content))
					Console.WriteLine("  {0}={1}", meta.Key, meta.Value);
				Console.WriteLine("Code: {0} bytes at {1:X08}", content.Length - codeOffset, address + codeOffset);
				for (int i = codeOffset; i < content.Length; i += 16)
					Console.WriteLine("  {0:X08}  {1}", address + i, BinConvert.ToHex(content, i, Math.Min(16, content.Length - i)));
				return true;
			}

			public static bool DumpContext(byte[] context)
			{
				if ((context == null) || (context.Length < ContextLength))
					return false;
				Console.WriteLine("Bootloader version: {0}", context[0]);
				Console.WriteLine("Bootloader running: {0}", ((context[1] & 0x01) != 0) ? "yes" : "no");
				Console.WriteLine("Firmware valid: {0}", ((context[1] & 0x02) != 0) ? "yes" : "no");
				Console.WriteLine("Firmware begin: {0:X08}", BitConverter.ToUInt32(context, 2));
				Console.WriteLine("Firmware end: {0:X08}", BitConverter.ToUInt32(context, 6));
				return true;
			}

			/* The simulated bootloader takes the image whatever the protocol version */
			public bool Write(byte[] firmware, bool resetAfterWrite, out bool alreadyUpToDate, byte maxProtocolVersion = 0xFF)
			{
				uint address;
				byte[] content;
				alreadyUpToDate = false;
				if (!device.Active() || !FindDfuPart(firmware, DfuPart.All, out address, out content))
					return false;
				string version = Meta(content, "version");
				alreadyUpToDate = SimulatedReader.Use(state => state.WriteFirmware(address, content, version, resetAfterWrite));
				return true;
			}

			public bool ResetInDFU()
			{
				if (!device.Active())
					return false;
				SimulatedReader.Use(state => { state.BootloaderRunning = true; });
				return true;
			}

			/* The firmware is marked invalid: the bootloader keeps running and the next image is written whatever it is */
			public bool ForceReflash()
			{
				if (!device.Active())
					return false;
				SimulatedReader.Use(state => { state.FirmwareValid = false; state.BootloaderRunning = true; });
				return true;
			}

			/* The reader restarts: the firmware runs if it is valid */
			public bool Reset()
			{
				if (!device.Active())
					return false;
				SimulatedReader.Use(state => { state.BootloaderRunning = !state.FirmwareValid; state.Count(Statistics.Registers.RESET_COUNT); });
				return true;
			}

			public bool ReadContext(out byte[] context)
			{
				context = null;
				if (!device.Active())
					return false;
				context = SimulatedReader.Read(state =>
				{
					byte[] result = new byte[ContextLength];
					result[0] = state.BootloaderVersion;
					result[1] = (byte)((state.BootloaderRunning ? 0x01 : 0x00) | (state.FirmwareValid ? 0x02 : 0x00));
					BitConverter.GetBytes(state.FirmwareAddress).CopyTo(result, 2);
					BitConverter.GetBytes(state.FirmwareAddress + (uint)state.FirmwareImage.Length).CopyTo(result, 6);
					return result;
				});
				return true;
			}

			/* The flash from begin to end (exclusive); what the firmware does not cover reads as erased (FF) */
			public bool ReadBackToFile(string fileName, long begin, long end)
			{
				if (!device.Active())
					return false;
				byte[] data = SimulatedReader.Read(state =>
				{
					byte[] result = new byte[end - begin];
					for (long i = 0; i < result.Length; i++)
					{
						long offset = begin + i - state.FirmwareAddress;
						result[i] = ((offset >= 0) && (offset < state.FirmwareImage.Length)) ? state.FirmwareImage[offset] : (byte)0xFF;
					}
					return result;
				});
				File.WriteAllBytes(fileName, data);
				return true;
			}
		}
	}
}
