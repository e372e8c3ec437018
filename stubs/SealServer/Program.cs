// Stand-in for the seal-signing server of the factory (called by the factory tool, 003, in seal-create-server): an HTTP service
// on 127.0.0.1 that checks the login (HTTP Basic) and answers {"signature":"<hex>"}, the seal of the posted subject
// signed with the private key file it is given (as seal-create-file does).
//   SealServer <PORT> <LOGIN> <PASSWORD> <PRIVATE KEY (PEM)>
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using SpringCard.LibCs;
using SpringCard.SpringCore.Direct;

namespace SealServer
{
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 4)
			{
				Console.WriteLine("Usage: SealServer <PORT> <LOGIN> <PASSWORD> <PRIVATE KEY (PEM)>");
				return 1;
			}
			string prefix = "http://127.0.0.1:" + args[0] + "/";
			string authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[1] + ":" + args[2]));
			string keyFileName = args[3];

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(prefix);
			listener.Start();
			Console.WriteLine("Listening on {0}", prefix);

			for (;;)
			{
				HttpListenerContext context = listener.GetContext();
				int status;
				JObject answer = new JObject();
				if (context.Request.Headers["Authorization"] != authorization)
				{
					status = 401;
					answer["error"] = "Wrong login or password";
				}
				else
				{
					string subject = null;
					try
					{
						using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
							subject = (string)JObject.Parse(reader.ReadToEnd())["subject"];
					}
					catch (Exception)
					{
					}
					byte[] signature = (subject != null) ? DirectDevice.CreateSeal_PrivateFile(keyFileName, Encoding.UTF8.GetBytes(subject)) : null;
					if (signature == null)
					{
						status = 400;
						answer["error"] = (subject == null) ? "No subject in the request" : "Failed to sign";
					}
					else
					{
						status = 200;
						answer["signature"] = BinConvert.ToHex(signature);
					}
				}
				Console.WriteLine("{0} {1}", status, context.Request.RemoteEndPoint);
				byte[] body = Encoding.UTF8.GetBytes(answer.ToString());
				context.Response.StatusCode = status;
				context.Response.ContentType = "application/json";
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		}
	}
}
