// Stand-in for Alchemy's Classes.UserContext (the Alchemy library is not available): one connected
// client of the WebSocketServer stand-in, on top of a WebSocketSharp session.
using System;
using System.Net;
using System.Threading;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Alchemy.Classes
{
	public delegate void OnEventDelegate(UserContext context);

	public class UserContext
	{
		private Session session;

		/// <summary>
		/// The text of the last frame received from this client.
		/// </summary>
		public string DataFrame { get; private set; }

		public EndPoint ClientAddress { get; private set; }

		/// <summary>
		/// Sends a text frame; throws when the client is gone.
		/// </summary>
		public void Send(string data)
		{
			session.SendText(data);
			session.Server.OnSend?.Invoke(this);
		}

		internal class Session : WebSocketBehavior
		{
			internal readonly WebSocketServer Server;
			private readonly UserContext context = new UserContext();
			private Timer idleTimer;

			public Session(WebSocketServer server)
			{
				Server = server;
				context.session = this;
			}

			internal void SendText(string data)
			{
				if (State != WebSocketState.Open)
					throw new InvalidOperationException("The client is not connected");
				Send(data);
			}

			protected override void OnOpen()
			{
				context.ClientAddress = Context.UserEndPoint;
				idleTimer = new Timer(_ => Sessions.CloseSession(ID), null, Server.TimeOut, Timeout.InfiniteTimeSpan);
				Server.OnConnect?.Invoke(context);
				Server.OnConnected?.Invoke(context);
			}

			protected override void OnMessage(MessageEventArgs e)
			{
				idleTimer.Change(Server.TimeOut, Timeout.InfiniteTimeSpan);
				context.DataFrame = e.Data;
				Server.OnReceive?.Invoke(context);
			}

			protected override void OnClose(CloseEventArgs e)
			{
				idleTimer?.Dispose();
				Server.OnDisconnect?.Invoke(context);
			}
		}
	}
}
