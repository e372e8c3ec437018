// Stand-in for Alchemy's WebSocketServer (the Alchemy library is not available): the listening,
// handshake and framing are handed on to WebSocketSharp's server.
using System;
using System.Net;
using Alchemy.Classes;

namespace Alchemy
{
	/// <summary>
	/// Accepts clients on the given address and port and reports each one through the On*
	/// callbacks with its UserContext. TimeOut closes a client that sends nothing for that long.
	/// </summary>
	public class WebSocketServer : IDisposable
	{
		public OnEventDelegate OnReceive, OnSend, OnConnect, OnConnected, OnDisconnect;
		public TimeSpan TimeOut = TimeSpan.FromMinutes(1);

		private WebSocketSharp.Server.WebSocketServer server;

		public WebSocketServer(int port, IPAddress listenAddress)
		{
			server = new WebSocketSharp.Server.WebSocketServer(listenAddress, port, false);
			server.AddWebSocketService<UserContext.Session>("/", () => new UserContext.Session(this));
		}

		public void Start()
		{
			server.Start();
		}

		public void Stop()
		{
			if (server.IsListening)
				server.Stop();
		}

		public void Dispose()
		{
			Stop();
		}
	}
}
