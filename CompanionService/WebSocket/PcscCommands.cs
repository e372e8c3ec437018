/*
 * Turns JSON-RPC methods named pcsc.readers or pcsc.reader.<id>[.<action>] into calls on
 * PcscCommon and wraps the returned object in a JSON-RPC response. Reader ids are looked up in the
 * global PC/SC reader list, and the request params, rendered as JSON text, are passed to the
 * action. Any name that matches no case leaves data null and is answered with Method_not_found.
 * DropClient ends a departed client's session by its owner's token.
 */
using CompanionService.Common;
using SpringCard.LibCs;

namespace CompanionService.WebSocket
{
    class PcscCommands
    {
        public static void DropClient(Pcsc.PcscPersistentOwner owner)
        {
            SpringCard.LibCs.Logger.Debug("Client " + owner.GetToken() + " has gone");
            CompanionService.Pcsc.PcscCommon.RemoveClient(owner.GetToken());
        }

        public static JsonRpc ProcessClientRequest(CompanionService.Common.JsonRpcRequest request)
        {
            JsonableObject data = null;
            SpringCard.LibCs.Logger logger = new SpringCard.LibCs.Logger(typeof(PcscCommands).Name + ":ProcessClientRequest");

            logger.debug("Processing JSON RPC command {0}", request.Method);
            
            // The router passes only names starting with "pcsc.", so fields has at least two
            // entries; for example "pcsc.reader.r1.transmit" splits into pcsc, reader, r1 and
            // transmit.
            string[] fields = request.Method.Split('.');
            if (fields[0].ToLower() == "pcsc")
            {
                switch (fields[1].ToLower())
                {
                case "readers":
                    data = CompanionService.Pcsc.PcscCommon.ProcessReaders();
                    break;

                case "reader":
                    if (fields.Length > 2)
                    {
                        string readerId = fields[2];
                        logger.debug("PC/SC reader ID={0}", readerId);
                        CompanionService.Pcsc.PcscReader reader = CompanionService.Common.Globals.PcscReaders.Get(readerId);
                        if (reader == null)
                        {
                            logger.debug("No such PC/SC reader!");
                            // An unknown reader id is answered with 404 rather than
                            // Method_not_found.
                            return JsonRpcError.Create(request, 404, "Not found");
                        }
                        else
                        {
                            logger.debug("PC/SC reader name={0}", reader.Name);

                            if (fields.Length > 3)
                            {
                                logger.debug("Action={0}", fields[3]);

                                // Only connect, transmit, disconnect and control are handled; any
                                // other action leaves data null. Segments after the fourth are
                                // ignored.
                                switch (fields[3].ToLower())
                                {
                                case "connect":
                                    data = CompanionService.Pcsc.PcscCommon.ProcessConnect(reader);
                                    break;

                                case "transmit":
                                    data = CompanionService.Pcsc.PcscCommon.ProcessTransmit(reader, request.Params.ToString());
                                    break;

                                case "disconnect":
                                    data = CompanionService.Pcsc.PcscCommon.ProcessDisconnect(reader, request.Params.ToString());
                                    break;

                                case "control":
                                    data = CompanionService.Pcsc.PcscCommon.ProcessControl(reader, request.Params.ToString());
                                    break;
                                }
                            }
                            else
                            {
                                logger.debug("Returning reader's status");
                                // Without an action the reader's status is returned. Params may be
                                // absent here, hence the null-conditional.
                                data = CompanionService.Pcsc.PcscCommon.ProcessReader(reader, request.Params?.ToString());
                            }
                        }
                    }
                    break;
                }
            }

            if (data == null)
                return JsonRpcError.Create(request, JsonRpcError.Codes.Method_not_found);
            else
            {
                logger.debug("Creating the response...");
                return JsonRpcResponse.Create(request, data);
            }
        }
    }
}
