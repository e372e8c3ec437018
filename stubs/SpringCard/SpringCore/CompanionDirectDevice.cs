// Stand-in for SpringCard.SpringCore.Direct.CompanionDirectDevice: a device reached through the REST API of the
// Companion service (GET /devices, GET /device/{id}, POST /device/{id}/exchange).
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using SpringCard.LibCs;
using SpringCard.SpringCore.Direct.Simulator;

namespace SpringCard.SpringCore.Direct
{
	public partial class CompanionDirectDevice : DirectDevice
	{
		internal const string PathPrefix = "companion:";

		public static string UserApiUrl;
		public static string DetectedApiUrl;

		/* The identity the service gives of the device, in the fields the identity getters read */
		private SimulatedState identity;

		public CompanionDirectDevice(string deviceId) : base(deviceId)
		{
		}

		/* The URL given by the user wins over the one published by the running service */
		public static string ApiUrl()
		{
			if (!string.IsNullOrEmpty(UserApiUrl))
				return UserApiUrl;
			return DetectedApiUrl;
		}

		/* The answer of the service to a GET (body null) or a POST, null when it fails */
		private static string Request(string route, string body)
		{
			string url = ApiUrl();
			if (string.IsNullOrEmpty(url))
				return null;
			try
			{
				using (WebClient client = new WebClient())
				{
					client.Encoding = Encoding.UTF8;
					if (body == null)
						return client.DownloadString(url.TrimEnd('/') + route);
					client.Headers[HttpRequestHeader.ContentType] = "application/json";
					return client.UploadString(url.TrimEnd('/') + route, "POST", body);
				}
			}
			catch (WebException e)
			{
				logger.debug("Companion {0}: {1}", route, e.Message);
				return null;
			}
		}

		/* The devices of the service, as paths for Create; none when the service does not answer */
		internal static List<string> GetList()
		{
			List<string> result = new List<string>();
			string devices = Request("/devices", null);
			if (devices != null)
				foreach (JToken device in JArray.Parse(devices))
					result.Add(PathPrefix + (string)device["DeviceId"]);
			return result;
		}

		public override bool Open()
		{
			string answer = Request("/device/" + deviceId, null);
			if (answer == null)
				return false;
			JObject device = JObject.Parse(answer);
			identity = new SimulatedState
			{
				VendorName = (string)device["VendorName"],
				ProductName = (string)device["ProductName"],
				ProductVariant = (string)device["ProductVariant"],
				SerialNumber = (string)device["SerialNumber"],
				Version = (string)device["Version"],
				HardwareReference = (string)device["Hardware"],
				FirmwareName = (string)device["Firmware"],
				HardwareCharacteristics = (string)device["Characteristics"],
				UniqueId = (string)device["UniqueId"]
			};
			opened = true;
			return true;
		}

		public override bool Active()
		{
			return opened;
		}

		public override bool Exchange(byte cla, byte[] send, out byte[] recv, ExchangeOptions options)
		{
			recv = null;
			if (!opened)
				return false;
			JObject request = new JObject();
			request["Command"] = BinConvert.ToHex(cla) + BinConvert.ToHex(send);
			if (options != null)
				request["Timeout"] = options.Timeout;
			string answer = Request("/device/" + deviceId + "/exchange", request.ToString());
			if (answer != null)
				recv = BinConvert.HexToBytes((string)JObject.Parse(answer)["Response"]);
			SetLastResult(recv);
			return recv != null;
		}

		internal override string Identity(Func<SimulatedState, string> field)
		{
			if (!opened)
				return null;
			return field(identity);
		}
	}
}
