// Stand-in for the Alchemy WebSocket server library (not available).
// Compile-only placeholder (service issue): the server does not listen yet; its WebSocket
// behaviour comes with the WebSocket issue.
using System;
using System.Net;
using Alchemy.Classes;

namespace Alchemy
{
	public class WebSocketServer : IDisposable
	{
		public WebSocketServer(int port, IPAddress listenAddress)
		{
		}

		public OnEventDelegate OnReceive { get; set; }
		public OnEventDelegate OnSend { get; set; }
		public OnEventDelegate OnConnect { get; set; }
		public OnEventDelegate OnConnected { get; set; }
		public OnEventDelegate OnDisconnect { get; set; }
		public TimeSpan TimeOut { get; set; }

		public void Start()
		{
		}

		public void Stop()
		{
		}

		public void Dispose()
		{
		}
	}
}
