/*
 * Models JSON-RPC 2.0 messages as Newtonsoft-serialized classes. Requests are parsed from text and
 * tagged with the object that received them. Responses and errors are built through factory
 * methods that copy the request id, so each reply matches its call. Events have their own shape,
 * carrying a name and parameters but no id. Every class inherits ToString and ToJObject from
 * JsonableObject, so serializing any of them gives compact JSON with the mapped property names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CompanionService.Common
{
    public abstract class JsonRpc : JsonableObject
    {
        [JsonProperty(PropertyName = "id")]
        public string Id;

        [JsonProperty(PropertyName = "jsonrpc")]
        public string Version = "2.0";
    }

    public class JsonRpcRequest : JsonRpc
    {
        [JsonProperty(PropertyName = "method")]
        public string Method;

        [JsonProperty(PropertyName = "params")]
        public JObject Params;

        /// <summary>
        /// Not part of the JSON; only Create sets it, so a handler can tell which receiver a
        /// request came through.
        /// </summary>
        protected object owner;

        public object GetOwner()
        {
            return owner;
        }

        public static JsonRpcRequest Create(object owner, string json)
        {
            // Invalid JSON makes DeserializeObject throw before owner is assigned.
            JsonRpcRequest json_request = JsonConvert.DeserializeObject<JsonRpcRequest>(json);
            json_request.owner = owner;
            return json_request;
        }
    }

    public class JsonRpcResponse : JsonRpc
    {
        [JsonProperty(PropertyName = "result")]
        public JObject Result;

        // You should use create() in order to create a correct object
        private JsonRpcResponse()
        {

        }

        public static JsonRpcResponse Create(JsonRpcRequest request, JsonableObject result)
        {
            JsonRpcResponse response = new JsonRpcResponse
            {
                Id = request.Id,
                Result = result.ToJObject()
            };

            return response;
        }
    }

    public class JsonRpcError : JsonRpc
    {
        public enum Codes
        {
            /// <summary>
            /// -32800 lies outside the range -32768 to -32000 that JSON-RPC reserves, so it cannot
            /// clash with the standard codes listed below.
            /// </summary>
            Device_error = -32800,
            // JSON-RPC standard errors
            Parse_error = -32700,
            Invalid_Request = -32600,
            Method_not_found = -32601,
            Invalid_params = -32602,
            Internal_error = -32603,
            Server_error = -32000,
        }
        
        [JsonProperty(PropertyName = "error")]
        public JsonRpcErrorData Error;

        // You should use create() in order to create a correct object
        private JsonRpcError()
        {
            // Error must already exist because the Create initializers use the nested Error = {
            // ... } form, which fills this instance instead of assigning a new one.
            Error = new JsonRpcErrorData();
        }

        // Get the standard Message for that error
        public static string GetMessage(Codes code)
        {
            try
            {
                // The message comes from the enum name, e.g. Codes.Method_not_found gives "Method
                // not found".
                return code.ToString().Replace("_", " ");
            }
            catch
            {
                return string.Format("Error {0}", code);
            }
        }

        public class JsonRpcErrorData: JsonableObject
        {
            /// <summary>
            /// These lower-case names serialize as "code" and "message" because no JsonProperty
            /// renames them.
            /// </summary>
            public int code;
            public string message;
        }

        /// <summary>
        /// Accepts a raw integer so callers can send codes that are not in Codes.
        /// </summary>
        public static JsonRpcError Create(JsonRpcRequest request, int code, string message)
        {
            JsonRpcError output = new JsonRpcError
            {
                Id = request.Id,

                Error =
                {
                    code = code,
                    message = message
                }
            };

            return output;
        }

        public static JsonRpcError Create(JsonRpcRequest request, Codes code, string message)
        {
            JsonRpcError output = new JsonRpcError
            {
                Id = request.Id,

                Error =
                {
                    code = (int)code,
                    message = message
                }
            };

            return output;
        }

        public static JsonRpcError Create(JsonRpcRequest request, Codes code)
        {
            return Create(request, code, GetMessage(code));
        }

        /// <summary>
        /// With no request to copy, Id is serialized as null, which JSON-RPC uses for errors not
        /// tied to a known request, such as a parse error.
        /// </summary>
        public static JsonRpcError Create(Codes code, string message)
        {
            JsonRpcError output = new JsonRpcError
            {
                Id = null,

                Error =
                {
                     code = (int)code,
                     message =  message
                }
            };

            return output;
        }

        public static JsonRpcError Create(Codes code)
        {
            return Create(code, GetMessage(code));
        }
    }

    public class JsonRpcEvent : JsonableObject
    {
        [JsonProperty(PropertyName = "event")]
        public string Event;

        [JsonProperty(PropertyName = "params")]
        public JsonableObject Data;

        /// <summary>
        /// Repeated here because events derive from JsonableObject rather than JsonRpc.
        /// </summary>
        [JsonProperty(PropertyName = "jsonrpc")]
        public string Version = "2.0";

        protected JsonRpcEvent()
        {

        }

        public JsonRpcEvent(string Event, JsonableObject Data)
        {
            this.Event = Event;
            this.Data = Data;
        }
    };
}
