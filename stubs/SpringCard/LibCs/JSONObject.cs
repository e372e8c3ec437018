// Stand-in for SpringCard.LibCs.JSONObject: a parsed JSON object (Newtonsoft.Json does the parsing).
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SpringCard.LibCs
{
	public partial class JSONObject
	{
		private readonly JObject content;

		/* Throws when the text is not a JSON object */
		public JSONObject(string text)
		{
			content = JObject.Parse(text);
		}

		/* null when the member is missing */
		public string GetString(string name)
		{
			JToken token = content[name];
			return (token != null) ? token.ToString() : null;
		}

		public override string ToString()
		{
			return content.ToString(Formatting.None);
		}
	}
}
