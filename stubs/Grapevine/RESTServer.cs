// Stand-in for Grapevine's RESTServer (the Grapevine REST server library is not available):
// an HTTP server on System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace Grapevine.Server
{
	/// <summary>
	/// Serves the routes of every RESTResource class found in the loaded assemblies. Routes are
	/// tried in declaration order against the path without its query; the first match handles the
	/// request, no match gives 404 and a handler that throws gives 500.
	/// </summary>
	public class RESTServer : IDisposable
	{
		private class Route
		{
			public HttpMethod Method;
			public Regex PathInfo;
			public RESTResource Resource;
			public MethodInfo Handler;
		}

		private readonly HttpListener listener = new HttpListener();
		private readonly List<Route> routes = new List<Route>();
		private Thread listenThread;

		/// <summary>
		/// Listens on http://host:port/ for each host ("+" for every interface).
		/// </summary>
		public RESTServer(IEnumerable<string> hosts, int port)
		{
			foreach (string host in hosts)
				listener.Prefixes.Add(string.Format("http://{0}:{1}/", host, port));
		}

		/// <summary>
		/// Throws when the port cannot be listened on.
		/// </summary>
		public void Start()
		{
			if (routes.Count == 0)
				LoadRoutes();
			listener.Start();
			listenThread = new Thread(Listen) { IsBackground = true, Name = "RESTServer" };
			listenThread.Start();
		}

		public void Stop()
		{
			if (listener.IsListening)
			{
				listener.Stop();
				listenThread.Join();
			}
		}

		public void Dispose()
		{
			Stop();
			listener.Close();
		}

		private void LoadRoutes()
		{
			string myName = typeof(RESTServer).Assembly.GetName().Name;
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (!assembly.GetReferencedAssemblies().Any(a => a.Name == myName))
					continue;
				foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(RESTResource)) && !t.IsAbstract))
				{
					RESTResource resource = (RESTResource)Activator.CreateInstance(type);
					foreach (MethodInfo handler in type.GetMethods(BindingFlags.Public | BindingFlags.Instance).OrderBy(m => m.MetadataToken))
					{
						foreach (RESTRoute attribute in handler.GetCustomAttributes(typeof(RESTRoute), false))
						{
							routes.Add(new Route
							{
								Method = attribute.Method,
								PathInfo = new Regex(attribute.PathInfo),
								Resource = resource,
								Handler = handler
							});
						}
					}
				}
			}
		}

		private void Listen()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					// The listener has been stopped
					continue;
				}
				ThreadPool.QueueUserWorkItem(_ => Serve(context));
			}
		}

		private void Serve(HttpListenerContext context)
		{
			string path = context.Request.Url.AbsolutePath;
			HttpMethod method;
			if (!Enum.TryParse(context.Request.HttpMethod, out method))
				method = HttpMethod.ALL;

			Route route = routes.FirstOrDefault(r => (r.Method == HttpMethod.ALL || r.Method == method) && r.PathInfo.IsMatch(path));
			try
			{
				if (route == null)
				{
					context.Response.StatusCode = 404;
					context.Response.Close();
					return;
				}
				route.Handler.Invoke(route.Resource, new object[] { context });
			}
			catch (Exception)
			{
				try
				{
					context.Response.StatusCode = 500;
					context.Response.Close();
				}
				catch (Exception)
				{
					// The response had already been sent
				}
			}
		}
	}
}
