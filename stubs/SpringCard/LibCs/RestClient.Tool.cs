// Stand-in for SpringCard.LibCs.RestClient: a client of one REST service (base URL, HTTP Basic login), written from
// the callers of 003 (POST of a JSON body, JSON answer).
using System;
using System.Net;
using System.Text;

namespace SpringCard.LibCs
{
	public partial class RestClient
	{
		private readonly string baseUrl;
		private readonly string login;
		private readonly string password;

		public RestClient()
		{
		}

		/* An empty login means no authentication */
		public RestClient(string baseUrl, string login, string password)
		{
			this.baseUrl = baseUrl;
			this.login = login;
			this.password = password;
		}

		/* POSTs the body to the base URL followed by path (null: the base URL itself); throws when the service fails */
		public JSONObject POST_Json(string path, string body, string contentType)
		{
			using (WebClient client = new WebClient())
			{
				client.Headers[HttpRequestHeader.ContentType] = contentType;
				if (!string.IsNullOrEmpty(login))
					client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password));
				client.Encoding = Encoding.UTF8;
				return new JSONObject(client.UploadString(baseUrl + path, "POST", body));
			}
		}
	}
}
