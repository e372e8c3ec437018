// Stand-in for the register members of the Control accessor of SpringCard.SpringCore.Direct.DirectDevice: reading and
// writing the reader's registers through the Control class commands 0C and 0D of the simulated reader.
using System;
using SpringCard.SpringCore.Direct.Simulator;

namespace SpringCard.SpringCore.Direct
{
	public partial class DirectDevice
	{
		public partial class ControlI
		{
			private static byte[] RegisterCommand(byte ins, ushort id, byte[] value)
			{
				byte[] command = new byte[3 + ((value != null) ? value.Length : 0)];
				command[0] = ins;
				command[1] = (byte)(id >> 8);
				command[2] = (byte)id;
				if (value != null)
					value.CopyTo(command, 3);
				return command;
			}

			/* A register that is not set reads as empty (003's and 005's callers skip empty registers) */
			public bool ReadRegister(ushort id, out byte[] value)
			{
				byte[] response;
				value = null;
				if (!device.Exchange(CLA.CONTROL, RegisterCommand(0x0C, id, null), out response))
					return false;
				if (response[0] == SimulatedReader.STATUS_NOT_FOUND)
					response = new byte[] { 0x00 };
				if (response[0] != SimulatedReader.STATUS_OK)
					return false;
				value = new byte[response.Length - 1];
				Array.Copy(response, 1, value, 0, value.Length);
				return true;
			}

			public bool ReadFreeRegister(ushort id, out byte[] value)
			{
				return ReadRegister(id, out value);
			}

			/* A null or empty value erases the register */
			public bool WriteRegister(ushort id, byte[] value)
			{
				byte[] response;
				return device.Exchange(CLA.CONTROL, RegisterCommand(0x0D, id, value), out response) && (response[0] == SimulatedReader.STATUS_OK);
			}
		}
	}
}
