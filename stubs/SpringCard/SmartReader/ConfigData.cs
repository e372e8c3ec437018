// Stand-in for SpringCard.SmartReader.Config.ConfigData: a reader configuration file (registers, SAM AV keys, SAM AV
// RSA keys, ATECC keys, certificates). The maker's formats are not available; this stand-in reads the plainest form
// carrying them, one JSON object whatever the file's extension, every section optional, numbers and values in hex:
//   {
//     "Registers":    { "0201": "0A0B" },                   register -> value
//     "SamAvKeys":    { "01": "00112233..." },              SAM AV key entry number -> key entry
//     "SamAvRsaKeys": { "00": "3082..." },                  SAM AV RSA key number -> PKCS#1 RSAPrivateKey DER
//     "AteccKeys":    { "02": "C9AF..." },                  ATECC slot -> P-256 private key (32 bytes)
//     "Certificates": { "00": "3082..." }                   certificate index -> X.509 certificate DER
//   }
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using SpringCard.LibCs;

namespace SpringCard.SmartReader.Config
{
	public partial class ConfigData
	{
		private static readonly Logger logger = new Logger(typeof(ConfigData).FullName);

		private Dictionary<ushort, byte[]> registers = new Dictionary<ushort, byte[]>();
		private Dictionary<byte, byte[]> samAvKeys = new Dictionary<byte, byte[]>();
		private Dictionary<byte, byte[]> samAvRsaKeys = new Dictionary<byte, byte[]>();
		private Dictionary<byte, byte[]> ateccKeys = new Dictionary<byte, byte[]>();
		private Dictionary<byte, byte[]> certificates = new Dictionary<byte, byte[]>();

		/* Null when the file is not such a configuration */
		public static ConfigData LoadFromFile(string fileName)
		{
			ConfigData result = new ConfigData();
			try
			{
				JObject json = JObject.Parse(File.ReadAllText(fileName));
				Read(json, "Registers", (key, value) => result.registers[BinConvert.HexToWord(key)] = value);
				Read(json, "SamAvKeys", (key, value) => result.samAvKeys[BinConvert.HexToByte(key)] = value);
				Read(json, "SamAvRsaKeys", (key, value) => result.samAvRsaKeys[BinConvert.HexToByte(key)] = value);
				Read(json, "AteccKeys", (key, value) => result.ateccKeys[BinConvert.HexToByte(key)] = value);
				Read(json, "Certificates", (key, value) => result.certificates[BinConvert.HexToByte(key)] = value);
			}
			catch (Exception ex)
			{
				logger.debug("Invalid configuration file {0}: {1}", fileName, ex.Message);
				return null;
			}
			return result;
		}

		private static void Read(JObject json, string section, Action<string, byte[]> add)
		{
			JToken token = json[section];
			if (token == null)
				return;
			foreach (JProperty entry in ((JObject)token).Properties())
			{
				string value = (string)entry.Value;
				if (!BinConvert.IsHex(value) && (value != ""))
					throw new FormatException(section + "/" + entry.Name + " is not hexadecimal");
				add(entry.Name, BinConvert.HexToBytes(value));
			}
		}

		/* Logs the content, indented by level */
		public void Dump(int level)
		{
			string indent = new string(' ', 2 * level);
			Dump(indent, "Registers", registers, key => key.ToString("X04"));
			Dump(indent, "SamAvKeys", samAvKeys, key => key.ToString("X02"));
			Dump(indent, "SamAvRsaKeys", samAvRsaKeys, key => key.ToString("X02"));
			Dump(indent, "AteccKeys", ateccKeys, key => key.ToString("X02"));
			Dump(indent, "Certificates", certificates, key => key.ToString("X02"));
		}

		private static void Dump<T>(string indent, string section, Dictionary<T, byte[]> entries, Func<T, string> keyToString)
		{
			logger.debug("{0}{1}: {2}", indent, section, entries.Count);
			foreach (KeyValuePair<T, byte[]> entry in entries)
				logger.debug("{0}  {1}={2}", indent, keyToString(entry.Key), BinConvert.ToHex(entry.Value));
		}

		public Dictionary<ushort, byte[]> GetRegisters2()
		{
			return registers;
		}

		public Dictionary<byte, byte[]> GetSamAvEntries()
		{
			return samAvKeys;
		}

		public Dictionary<byte, byte[]> GetSamAvRsaEntries()
		{
			return samAvRsaKeys;
		}

		public Dictionary<byte, byte[]> GetAtEccEntries()
		{
			return ateccKeys;
		}

		public Dictionary<byte, byte[]> GetPkiCertificatesEntries()
		{
			return certificates;
		}
	}
}
