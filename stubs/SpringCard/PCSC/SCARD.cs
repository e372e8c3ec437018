// Stand-in for SpringCard.PCSC.SCARD (the PC/SC API), written from its callers. The PC/SC service here holds the
// simulated PC/SC reader(s) (Simulator/SimulatedPcsc.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SpringCard.SpringCore.Direct.Simulator;

namespace SpringCard.PCSC
{
	public static partial class SCARD
	{
		public const uint SCARD_S_SUCCESS = 0x00000000;
		public const uint SCARD_E_INVALID_HANDLE = 0x80100003;
		public const uint SCARD_E_UNKNOWN_READER = 0x80100009;
		public const uint SCARD_E_NO_SMARTCARD = 0x8010000C;
		public const uint SCARD_E_NOT_TRANSACTED = 0x80100016;
		public const uint SCARD_W_REMOVED_CARD = 0x80100069;

		public const uint SCARD_SCOPE_SYSTEM = 2;

		public const uint SCARD_STATE_IGNORE = 0x0001;
		public const uint SCARD_STATE_UNAVAILABLE = 0x0008;
		public const uint SCARD_STATE_EMPTY = 0x0010;
		public const uint SCARD_STATE_PRESENT = 0x0020;
		public const uint SCARD_STATE_EXCLUSIVE = 0x0080;
		public const uint SCARD_STATE_INUSE = 0x0100;
		public const uint SCARD_STATE_MUTE = 0x0200;

		/* The device instance id of the readers that are slots of the simulated reader */
		private const string InstanceIdPrefix = @"SIMULATED\";

		private static readonly Dictionary<uint, string[]> errors = new Dictionary<uint, string[]>
		{
			{ SCARD_S_SUCCESS, new[] { "SCARD_S_SUCCESS", "No error." } },
			{ SCARD_E_INVALID_HANDLE, new[] { "SCARD_E_INVALID_HANDLE", "The supplied handle was invalid." } },
			{ SCARD_E_UNKNOWN_READER, new[] { "SCARD_E_UNKNOWN_READER", "The specified reader name is not recognized." } },
			{ SCARD_E_NO_SMARTCARD, new[] { "SCARD_E_NO_SMARTCARD", "The operation requires a smart card, but no smart card is currently in the device." } },
			{ SCARD_E_NOT_TRANSACTED, new[] { "SCARD_E_NOT_TRANSACTED", "The reader did not answer the command." } },
			{ SCARD_W_REMOVED_CARD, new[] { "SCARD_W_REMOVED_CARD", "The smart card has been removed, so further communication is not possible." } }
		};

		private static long lastContext;

		/* Log the APDUs exchanged by the channels */
		public static bool UseLogger;

		/// <summary>
		/// Ignores the scope and both reserved arguments and never fails, unlike winscard's
		/// SCardEstablishContext, which fails when the smart card service is not running; each call
		/// hands out the next handle, from 1 up.
		/// </summary>
		public static uint EstablishContext(uint scope, IntPtr reserved1, IntPtr reserved2, out IntPtr hContext)
		{
			hContext = new IntPtr(Interlocked.Increment(ref lastContext));
			return SCARD_S_SUCCESS;
		}

		/// <summary>
		/// Only a zero handle is refused here, while winscard's SCardReleaseContext also refuses a
		/// handle it never issued or already released.
		/// </summary>
		public static uint ReleaseContext(IntPtr hContext)
		{
			return (hContext == IntPtr.Zero) ? SCARD_E_INVALID_HANDLE : SCARD_S_SUCCESS;
		}

		public static string[] ListReaders()
		{
			return SimulatedPcsc.ReaderNames().ToArray();
		}

		/* Reader name -> hardware (instance) id */
		public static Dictionary<string, string> ListReadersWithInstanceId()
		{
			Dictionary<string, string> result = new Dictionary<string, string>();
			string instanceId = InstanceIdPrefix + SimulatedReader.Read(state => state.SerialNumber);
			foreach (string name in SimulatedPcsc.ReaderNames())
				result[name] = instanceId;
			return result;
		}

		/* Device instance id -> names of its readers, joined with '|'; only the given id when not null */
		public static Dictionary<string, string> ListReadersByInstanceId(string instanceIdFilter)
		{
			Dictionary<string, string> result = new Dictionary<string, string>();
			foreach (var group in ListReadersWithInstanceId().GroupBy(kv => kv.Value))
				if ((instanceIdFilter == null) || (instanceIdFilter == group.Key))
					result[group.Key] = string.Join("|", group.Select(kv => kv.Key));
			return result;
		}

		public static string ErrorCodeToString(uint code)
		{
			string[] error;
			return errors.TryGetValue(code, out error) ? error[0] : string.Format("0x{0:X8}", code);
		}

		public static string ErrorToString(uint code)
		{
			string[] error;
			return errors.TryGetValue(code, out error) ? error[1] : string.Format("PC/SC error 0x{0:X8}", code);
		}
	}
}
