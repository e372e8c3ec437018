// Device stand-in: the simulated PC/SC readers, slots of the simulated reader listed while it is present: the
// contactless one holds a card unless the file "pcsc-empty" exists in the simulator folder, the contact one its SAM
// (SimulatedPcsc.Sam.cs). The card answers from its state (SimulatedState.PcscCard); the readers' control (escape)
// commands go to the simulated reader itself.
using System;
using System.Collections.Generic;
using System.IO;
using SpringCard.LibCs;

namespace SpringCard.SpringCore.Direct.Simulator
{
	internal static partial class SimulatedPcsc
	{
		private const ushort SW_OK = 0x9000;
		private const ushort SW_WRONG_LENGTH = 0x6700;
		private const ushort SW_WRONG_P1P2 = 0x6B00;
		private const ushort SW_FUNCTION_NOT_SUPPORTED = 0x6A81;
		private const ushort SW_INS_NOT_SUPPORTED = 0x6D00;
		private const ushort SW_CLA_NOT_SUPPORTED = 0x6E00;
		private const string SamAtr = "3B86800153414D2041566F";

		private static string ContactlessReaderName(SimulatedState state)
		{
			return state.VendorName + " " + state.ProductName + " Contactless (" + state.SerialNumber + ") 00";
		}

		internal static List<string> ReaderNames()
		{
			List<string> names = new List<string>();
			if (SimulatedReader.Present)
			{
				names.Add(SimulatedReader.Read(ContactlessReaderName));
				names.Add(SamReaderName);
			}
			return names;
		}

		/* The ATR of the card in the reader, or null when the reader has no card (or is not listed) */
		internal static byte[] CardAtr(string readerName)
		{
			if (HoldsSam(readerName))
				return BinConvert.HexToBytes(SamAtr);
			if (!ReaderNames().Contains(readerName) || File.Exists(Path.Combine(SimulatedReader.Folder, "pcsc-empty")))
				return null;
			return SimulatedReader.Read(state => BinConvert.HexToBytes(state.PcscCard.Atr));
		}

		/* The answer of the card (data and status word), or null when the card is gone; the SAM takes no APDU here (its
		   commands are run by CardHelpers.SamAV) */
		internal static byte[] Transmit(string readerName, byte[] apdu)
		{
			if (CardAtr(readerName) == null)
				return null;
			if (HoldsSam(readerName))
				return Answer(null, SW_INS_NOT_SUPPORTED);
			return SimulatedReader.Use(state => CardApdu(state.PcscCard, apdu));
		}

		/*
		 * The card's commands (PC/SC part 3 storage card commands):
		 *   FF CA 00 00 Le           get the card's UID
		 *   FF B0 <offset:2> Le      read Le bytes of the memory (Le 00: up to its end)
		 *   FF D6 <offset:2> Lc data write the memory
		 */
		private static byte[] CardApdu(SimulatedPcscCard card, byte[] apdu)
		{
			if (apdu.Length < 4)
				return Answer(null, SW_WRONG_LENGTH);
			if (apdu[0] != 0xFF)
				return Answer(null, SW_CLA_NOT_SUPPORTED);
			byte[] memory = BinConvert.HexToBytes(card.Memory);
			int offset = (apdu[2] << 8) | apdu[3];
			int length = (apdu.Length > 4) ? apdu[4] : 0;

			switch (apdu[1])
			{
				case 0xCA:
					if (offset != 0)
						return Answer(null, SW_FUNCTION_NOT_SUPPORTED);
					return Answer(BinConvert.HexToBytes(card.Uid), SW_OK);

				case 0xB0:
					if (length == 0)
						length = memory.Length - offset;
					if ((offset > memory.Length) || (offset + length > memory.Length))
						return Answer(null, SW_WRONG_P1P2);
					byte[] data = new byte[length];
					Array.Copy(memory, offset, data, 0, length);
					return Answer(data, SW_OK);

				case 0xD6:
					if (apdu.Length != 5 + length)
						return Answer(null, SW_WRONG_LENGTH);
					if (offset + length > memory.Length)
						return Answer(null, SW_WRONG_P1P2);
					Array.Copy(apdu, 5, memory, offset, length);
					card.Memory = BinConvert.ToHex(memory);
					return Answer(null, SW_OK);

				default:
					return Answer(null, SW_INS_NOT_SUPPORTED);
			}
		}

		private static byte[] Answer(byte[] data, ushort sw)
		{
			List<byte> answer = new List<byte>();
			if (data != null)
				answer.AddRange(data);
			answer.Add((byte)(sw >> 8));
			answer.Add((byte)sw);
			return answer.ToArray();
		}

		/* A control command is a raw frame to the simulated reader: its class byte, then the command */
		internal static byte[] Control(string readerName, byte[] command)
		{
			if (!ReaderNames().Contains(readerName) || (command.Length < 1))
				return null;
			byte[] frame = new byte[command.Length - 1];
			Array.Copy(command, 1, frame, 0, frame.Length);
			return SimulatedReader.Exchange(command[0], frame);
		}
	}
}
