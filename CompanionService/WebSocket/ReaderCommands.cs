/*
 * Handles JSON-RPC methods of the form reader.<verb>.<deviceId>, which start or stop a device
 * found in the global device list. The device's direct link is opened for the command and released
 * afterwards. The boolean outcome is returned as a result of "success" or "error".
 */
using SpringCard.LibCs;
using SpringCard.SpringCore;

using CompanionService.DeviceObjects;
using CompanionService.Common;

namespace CompanionService.WebSocket
{
    class ReaderCommands
    {
        class RequestResult : JsonableObject
        {
            public string Result;

            public bool ShouldSerializeResult()
            {
                return !string.IsNullOrEmpty(Result);
            }

            private RequestResult() { }

            /// <summary>
            /// Maps the device call's boolean outcome to "success" or "error".
            /// </summary>
            public static RequestResult Create(bool success)
            {
                if (success)
                    return Success();
                else
                    return Error();
            }

            public static RequestResult Success()
            {
                return new RequestResult { Result = "success" };
            }

            public static RequestResult Error()
            {
                return new RequestResult { Result = "error" };
            }
        }

        public static JsonRpc ProcessClientRequest(JsonRpcRequest request)
        {
            JsonableObject data = null;

            string[] fields = request.Method.Split('.');
            if (fields[0].ToLower() == "reader")
            {
                // The verb is the second field and the device id the third; for example
                // "reader.start.d1" starts device d1.
                string deviceId = fields[2];
                Device device = CompanionService.Common.Globals.Devices.Get(deviceId);
                // A missing device gives 404 and a direct link that will not open gives
                // Device_error; in both cases no command runs.
                if (device == null)
                {
                    return JsonRpcError.Create(request, 404, "Not found");
                }
                else if (!device.Direct.Open())
                {
                    return JsonRpcError.Create(request, JsonRpcError.Codes.Device_error);
                }
                else
                {
                    switch (fields[1].ToLower())
                    {
                    case "start":
                        data = RequestResult.Create(device.Direct.Control.ReaderStart());
                        break;

                    case "stop":
                        data = RequestResult.Create(device.Direct.Control.ReaderStop());
                        break;
                    }

                    // Release follows every successful Open, including when the verb matched no
                    // case and data stays null.
                    device.Direct.Release();
                }
            }

            if (data == null)
                return JsonRpcError.Create(request, JsonRpcError.Codes.Method_not_found);
            else
            {
                SpringCard.LibCs.Logger.Debug("Creating the response...");
                return JsonRpcResponse.Create(request, data);
            }
        }
    }
}
