// Device stand-in: the SAM slot of the simulated reader seen as a PC/SC reader ("<vendor> <product> Contact 0"),
// which always holds the reader's SAM AV (state.SamAv, worked by SimulatedSam).
using System;

namespace SpringCard.SpringCore.Direct.Simulator
{
	internal static partial class SimulatedPcsc
	{
		internal static string SamReaderName
		{
			get
			{
				return SimulatedReader.Read(state => state.VendorName + " " + state.ProductName + " Contact 0");
			}
		}

		internal static bool HoldsSam(string readerName)
		{
			return SimulatedReader.Present && (readerName == SamReaderName);
		}

		/* Runs the operation on the SAM in the named reader; failed when that reader holds no SAM */
		internal static T Sam<T>(string readerName, Func<SimulatedSamState, T> operation, T failed)
		{
			if (!HoldsSam(readerName))
				return failed;
			return SimulatedReader.Use(state => operation(state.SamAv));
		}
	}
}
