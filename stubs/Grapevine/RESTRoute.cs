// Stand-in for Grapevine's RESTRoute attribute (the Grapevine REST server library is not available).
using System;

namespace Grapevine.Server
{
	/// <summary>
	/// Marks a public method (HttpListenerContext) of a RESTResource as the handler of the requests whose
	/// verb is Method and whose path, without its query, matches the regular expression PathInfo.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public sealed class RESTRoute : Attribute
	{
		public HttpMethod Method { get; set; } = HttpMethod.ALL;
		public string PathInfo { get; set; } = "^.*$";
	}
}
