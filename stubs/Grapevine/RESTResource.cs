// Stand-in for Grapevine's RESTResource (the Grapevine REST server library is not available).
using System.Net;
using System.Text;

namespace Grapevine.Server
{
	/// <summary>
	/// Base of the classes holding routes; RESTServer creates one of each through its public
	/// parameterless constructor.
	/// </summary>
	public abstract class RESTResource
	{
		/// <summary>
		/// Sends payload as the UTF-8 body, keeping the status and the headers already set, and
		/// ends the response.
		/// </summary>
		protected void SendTextResponse(HttpListenerContext context, string payload)
		{
			byte[] buffer = Encoding.UTF8.GetBytes(payload);
			context.Response.ContentLength64 = buffer.Length;
			context.Response.OutputStream.Write(buffer, 0, buffer.Length);
			context.Response.Close();
		}
	}
}
