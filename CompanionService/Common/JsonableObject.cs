/*
 * Gives derived classes compact JSON text through ToString, and a JObject copy made by serializing
 * and reparsing that text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CompanionService.Common
{
    public class JsonableObject
    {
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }

        public JObject ToJObject()
        {
            return (JObject)JsonConvert.DeserializeObject(this.ToString());
        }
    }
}
