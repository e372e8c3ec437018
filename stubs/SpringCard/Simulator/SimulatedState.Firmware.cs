// Device stand-in: the firmware and the bootloader of the simulated reader (see DirectDevice.Dfu.cs for the file
// format and the context), and the PN5180 configuration kept in its NVM.
namespace SpringCard.SpringCore.Direct.Simulator
{
	internal partial class SimulatedState
	{
		public byte BootloaderVersion = 1;
		public bool BootloaderRunning;
		public bool FirmwareValid = true;
		public uint FirmwareAddress;
		/* The content of the last firmware file written (metadata and code), loaded at FirmwareAddress */
		public byte[] FirmwareImage = new byte[0];
		/* The PN5180 configuration image, empty when erased */
		public byte[] PnNvm = new byte[0];

		/* Takes the image unless it is the one already there; true when it was already up to date */
		internal bool WriteFirmware(uint address, byte[] image, string version, bool reset)
		{
			bool upToDate = FirmwareValid && (address == FirmwareAddress) && System.Linq.Enumerable.SequenceEqual(image, FirmwareImage);
			if (!upToDate)
			{
				FirmwareAddress = address;
				FirmwareImage = image;
				FirmwareValid = true;
				if (version != null)
					Version = version;
			}
			BootloaderRunning = !reset;
			return upToDate;
		}
	}
}
