// Stand-in for the PKI members of the Control accessor of SpringCard.SpringCore.Direct.DirectDevice: the subject of
// the reader's certificate requests and its certificate store, in the simulated reader.
using System;
using System.Text;
using SpringCard.SpringCore.Direct.Simulator;

namespace SpringCard.SpringCore.Direct
{
	public partial class DirectDevice
	{
		public partial class ControlI
		{
			public const int PkiCertificateCount = 16;

			public bool GetPkiSubject(byte mode, out byte[] subject)
			{
				string text = device.Active() ? SimulatedReader.Read(state => SimulatedAtCrypto.PkiSubject(mode, state.SerialNumber)) : null;
				subject = (text != null) ? Encoding.UTF8.GetBytes(text) : null;
				return text != null;
			}

			public bool WritePkiCertificate(byte index, byte[] der)
			{
				if (!device.Active() || (index >= PkiCertificateCount) || (der == null) || (der.Length == 0))
					return false;
				SimulatedReader.Use(state => { state.PkiCertificates[index] = Convert.ToBase64String(der); });
				return true;
			}

			/* True with a null certificate when the index is empty */
			public bool ReadPkiCertificate(byte index, out byte[] der)
			{
				string b64 = null;
				der = null;
				if (!device.Active() || (index >= PkiCertificateCount))
					return false;
				if (SimulatedReader.Read(state => state.PkiCertificates.TryGetValue(index, out b64)))
					der = Convert.FromBase64String(b64);
				return true;
			}
		}
	}
}
