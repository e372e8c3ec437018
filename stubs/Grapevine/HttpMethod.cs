// Stand-in for Grapevine's HttpMethod (the Grapevine REST server library is not available).
namespace Grapevine
{
	/// <summary>
	/// Verb a route answers to; ALL (the default of a bare RESTRoute) matches any verb.
	/// </summary>
	public enum HttpMethod
	{
		ALL,
		GET,
		POST,
		PUT,
		DELETE,
		OPTIONS
	}
}
