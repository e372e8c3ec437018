// Stand-in for the Alchemy WebSocket server library (not available).
// Compile-only placeholder (service issue): declarations only, the WebSocket issue gives them
// their behaviour.
using System.Net;

namespace Alchemy.Classes
{
	public delegate void OnEventDelegate(UserContext context);

	/// <summary>
	/// One connected client.
	/// </summary>
	public abstract class UserContext
	{
		public abstract EndPoint ClientAddress { get; }
		/// <summary>
		/// The frame received; its text is ToString().
		/// </summary>
		public abstract object DataFrame { get; }
		public abstract void Send(string data);
	}
}
