// Stand-in for the update server of the tray (007): serves on 127.0.0.1 the latest version with the address of its
// installer (GET /latest gives {"Version":...,"Url":...}) and that installer (GET /download/<its file name>), until its
// standard input ends.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace UpdateServer
{
	static class Program
	{
		static int Main(string[] args)
		{
			int port = 3990;
			string version = null;
			string file = null;

			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--port":
						port = int.Parse(args[i + 1]);
						break;
					case "--version":
						version = args[i + 1];
						break;
					case "--file":
						file = args[i + 1];
						break;
				}
			}

			if ((version == null) || (file == null) || !File.Exists(file))
			{
				Console.WriteLine("Usage: UpdateServer.exe --version <latest version> --file <its installer> [--port <port, 3990 by default>]");
				return 1;
			}

			string prefix = string.Format("http://127.0.0.1:{0}/", port);
			string download = "download/" + Path.GetFileName(file);

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(prefix);
			listener.Start();
			new Thread(() => Serve(listener, version, file, prefix + download)) { IsBackground = true }.Start();
			Console.WriteLine("Serving version {0} on {1} until the end of the input", version, prefix);
			while (Console.In.ReadLine() != null)
			{
			}
			return 0;
		}

		static void Serve(HttpListener listener, string version, string file, string downloadUrl)
		{
			string download = new Uri(downloadUrl).AbsolutePath;
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				string path = context.Request.Url.AbsolutePath;
				Console.WriteLine("{0} {1}", context.Request.HttpMethod, path);

				byte[] body;
				if (path == "/latest")
				{
					context.Response.ContentType = "application/json";
					body = Encoding.UTF8.GetBytes(string.Format("{{\"Version\":\"{0}\",\"Url\":\"{1}\"}}", version, downloadUrl));
				}
				else if (path == download)
				{
					context.Response.ContentType = "application/octet-stream";
					body = File.ReadAllBytes(file);
				}
				else
				{
					context.Response.StatusCode = 404;
					body = new byte[0];
				}
				context.Response.ContentLength64 = body.Length;
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		}
	}
}
