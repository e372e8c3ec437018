/*
 * Holds the service's mode, version, process identity and ports, and shares them through
 * SharedStatus. The service serializes itself to JSON with Publish and removes the shared status
 * with Cleanup. A reader calls ReadCurrent to parse it back and gets null when the shared text is
 * not valid JSON for this type. RestUri and WebSocketUri build loopback addresses from the ports
 * and the secure flags.
 */
using Newtonsoft.Json;
using SpringCard.LibCs;
using SpringCard.SpringCore.Direct;
using System;

namespace CompanionService.Status
{
	public class CompanionServiceStatus : Common.JsonableObject
	{
		public string Mode;
		public string Version;

		public int ProcessId;
		public string ProcessUser;
		public string ProcessBinary;

		public int RestPort;
		public int WebSocketPort;

		public bool RestSecure;
		public bool WebSocketSecure;

		public string RestUri
		{
			get
			{
				string result = "";
				if (RestSecure)
					result += "https://";
				else
					result += "http://";

				result += "127.0.0.1";

				if (RestSecure)
				{
					if (RestPort != 443)
						result += string.Format(":{0}", RestPort);
				}
				else
				{
					if (RestPort != 80)
						result += string.Format(":{0}", RestPort);
				}

				return result;
			}
		}

		/// <summary>
		/// Unlike RestUri, this always includes the port, even a default one.
		/// </summary>
		public string WebSocketUri
		{
			get
			{
				string result = "";
				if (WebSocketSecure)
					result += "wss://";
				else
					result += "ws://";

				result += "127.0.0.1";
				result += string.Format(":{0}", WebSocketPort);

				return result;
			}
		}

		private Logger logger;
		private int instance;

		public CompanionServiceStatus()
		{
			logger = new Logger(this, (instance++).ToString());
		}

		public void Publish()
		{
			SharedStatus.Publish(JsonConvert.SerializeObject(this));
		}

		public static void Cleanup()
		{
			SharedStatus.Cleanup();
		}

		public static CompanionServiceStatus ReadCurrent()
		{
			string text = SharedStatus.Read();

			try
			{
				Logger.Debug("Processing status string {0}", text);
				CompanionServiceStatus status = JsonConvert.DeserializeObject<CompanionServiceStatus>(text);
				Logger.Debug("Status is valid");
				return status;
			}
			catch (Exception ex)
			{
				Logger.Debug(ex.Message);
				Logger.Debug("Shared memory contains an invalid message");
				return null;
			}
		}
	}
}
