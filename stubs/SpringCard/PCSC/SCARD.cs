// Stand-in for SpringCard.PCSC.SCARD (the PC/SC API), written from its callers.
// Compile-only placeholder (service issue): no PC/SC service is reached yet, so no reader is listed; the
// simulated PC/SC reader comes with the PC/SC issue.
using System;
using System.Collections.Generic;

namespace SpringCard.PCSC
{
	public static partial class SCARD
	{
		public const uint SCARD_S_SUCCESS = 0x00000000;
		public const uint SCARD_E_NO_SERVICE = 0x8010001D;

		public const uint SCARD_SCOPE_USER = 0;
		public const uint SCARD_SCOPE_SYSTEM = 2;

		public const uint SCARD_STATE_IGNORE = 0x0001;
		public const uint SCARD_STATE_UNAVAILABLE = 0x0008;
		public const uint SCARD_STATE_EMPTY = 0x0010;
		public const uint SCARD_STATE_PRESENT = 0x0020;
		public const uint SCARD_STATE_EXCLUSIVE = 0x0080;
		public const uint SCARD_STATE_INUSE = 0x0100;
		public const uint SCARD_STATE_MUTE = 0x0200;

		public static bool UseLogger;

		public static uint EstablishContext(uint scope, IntPtr reserved1, IntPtr reserved2, out IntPtr hContext)
		{
			hContext = IntPtr.Zero;
			return SCARD_E_NO_SERVICE;
		}

		public static uint ReleaseContext(IntPtr hContext)
		{
			return SCARD_E_NO_SERVICE;
		}

		public static string[] ListReaders()
		{
			return new string[0];
		}

		/* Reader name -> hardware (instance) id */
		public static Dictionary<string, string> ListReadersWithInstanceId()
		{
			return new Dictionary<string, string>();
		}

		/* Device instance id -> names of its readers, joined with '|' */
		public static Dictionary<string, string> ListReadersByInstanceId(string instanceIdFilter)
		{
			return new Dictionary<string, string>();
		}

		public static string ErrorCodeToString(uint code)
		{
			return (code == SCARD_E_NO_SERVICE) ? "SCARD_E_NO_SERVICE" : string.Format("0x{0:X8}", code);
		}

		public static string ErrorToString(uint code)
		{
			return (code == SCARD_E_NO_SERVICE) ? "The Smart card resource manager is not running." : string.Format("PC/SC error 0x{0:X8}", code);
		}
	}
}
