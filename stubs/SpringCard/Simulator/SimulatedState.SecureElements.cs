// Device stand-in: the memory of the secure elements inside the simulated reader (SAM AV, ATECC, ATAES) and of its
// PKI certificate store, part of reader.json (see SimulatedSam and SimulatedAtCrypto for what they do with it).
using System.Collections.Generic;

namespace SpringCard.SpringCore.Direct.Simulator
{
	internal partial class SimulatedState
	{
		public SimulatedSamState SamAv = new SimulatedSamState();
		public SimulatedAtCryptoState AtEcc = new SimulatedAtCryptoState();
		public SimulatedAtCryptoState AtAes = new SimulatedAtCryptoState();
		/* Certificate index -> DER certificate in base64 */
		public SortedDictionary<int, string> PkiCertificates = new SortedDictionary<int, string>();
	}

	internal class SimulatedSamState
	{
		/* A SAM as shipped is in AV2 mode; RestoreFactoryDefaults brings it back to AV1 */
		public bool Av2 = true;
		/* Key entry number -> key value in hex; entry 0 is the host key (FactoryHostKey when absent) */
		public SortedDictionary<int, string> KeyEntries = new SortedDictionary<int, string>();
		/* RSA key entry -> PKCS#1 RSAPrivateKey DER in base64 */
		public SortedDictionary<int, string> RsaKeys = new SortedDictionary<int, string>();
	}

	internal class SimulatedAtCryptoState
	{
		/* A chip as shipped is configured; Blank clears it */
		public bool Configured = true;
		/* Slot -> private key in hex */
		public SortedDictionary<int, string> Slots = new SortedDictionary<int, string>();
	}
}
