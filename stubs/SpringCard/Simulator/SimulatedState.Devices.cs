// Device stand-in: what the simulated reader shows of itself on the USB bus (stubs/LibUsbDotNet reads it) and the
// identity the service reads from it (DirectDevice.Service.cs).
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("LibUsbDotNet")]

namespace SpringCard.SpringCore.Direct.Simulator
{
	internal partial class SimulatedState
	{
		public ushort UsbVendorId = 0x1C34;
		public ushort UsbProductId = 0x7241;
		public string UniqueId = "5C00000100000000";
		public string HardwareCharacteristics = "NFC,USB";
		public string Revision = "0";
		public string BuildDateTime = "2024-01-01 00:00:00";

		/* The USB bcdDevice of the version "major.minor", in decimal (1.02 gives 102) */
		internal int UsbRevision
		{
			get
			{
				string[] parts = Version.Split('.');
				int major, minor;
				if ((parts.Length != 2) || !int.TryParse(parts[0], out major) || !int.TryParse(parts[1], out minor))
					return 0;
				return major * 100 + minor;
			}
		}
	}
}
