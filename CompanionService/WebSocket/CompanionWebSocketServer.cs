/*
 * Runs an Alchemy WebSocket server that reads JSON-RPC requests from text frames, sends each reply
 * back on the same connection and can broadcast events to every connected client. OnReceive parses
 * a frame and routes it by method prefix to ReaderCommands or PcscCommands. It turns parse, format
 * and execution failures into JSON-RPC errors. OnConnected and OnDisconnect add and remove clients
 * in a list guarded by the same lock that Broadcast holds. Start must run before any traffic; Stop
 * and Dispose end the server, and Start calls both itself when setup fails.
 */
using CompanionService.Common;

namespace CompanionService.WebSocket
{
    public class CompanionWebSocketServer
    {
        private Alchemy.WebSocketServer wsServer;
        private object wsClientsLock = new object();
        /// <summary>
        /// Connected clients; every access in this class holds wsClientsLock.
        /// </summary>
        private System.Collections.Generic.List<Alchemy.Classes.UserContext> wsClients = new System.Collections.Generic.List<Alchemy.Classes.UserContext>();
        /// <summary>
        /// When true the server listens on every interface; otherwise it listens only on loopback,
        /// so only local clients can connect.
        /// </summary>
        private bool Open;
        private SpringCard.LibCs.Logger logger;
        private static int instance;
        public int Port { get; private set; }
        public CompanionWebSocketServer(int Port = 3997, bool Open = false)
        {
            // instance counts the servers created, so each server's logger has its own tag.
            this.logger = new SpringCard.LibCs.Logger(this, (instance++).ToString());
            this.Port = Port;
            this.Open = Open;
            // The handler is added to the process-wide ServicePointManager and accepts a
            // certificate only when validation reports no SSL policy errors; each new instance
            // adds one more handler.
            System.Net.ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyError) => { return sslPolicyError == System.Net.Security.SslPolicyErrors.None; };
        }
        public bool Start()
        {
            try
            {
                this.logger.trace("WebSocket: starting on port " + this.Port.ToString());
                // TimeOut is a TimeSpan of 0 h, 5 min, 0 s, that is five minutes.
                this.wsServer = new Alchemy.WebSocketServer(this.Port, this.Open ? System.Net.IPAddress.Any : System.Net.IPAddress.Loopback)
                {
                    OnReceive = OnReceive,
                    OnSend = OnSend,
                    OnConnect = OnConnect,
                    OnConnected = OnConnected,
                    OnDisconnect = OnDisconnect,
                    TimeOut = new System.TimeSpan(0, 5, 0)
                };
                this.wsServer.Start();
                this.logger.trace("WebSocket: started");
            }
            catch (System.Exception ex)
            {
                // A server created before the failure is stopped and disposed; Start then reports
                // false.
                this.logger.warning("Failed to create the WebSocket");
                this.logger.warning("Error message: " + ex.Message);
                this.Stop();
                this.Dispose();
                return false;
            }
            return true;
        }
        public void Stop()
        {
            this.logger.trace("WebSocket: Stopping");
            // Any exception is caught and logged, including the one raised when wsServer is null,
            // so Start's failure path can call Stop without throwing.
            try
            {
                this.logger.debug("WebSocket: Stopping WebSocket server");
                this.wsServer.Stop();
                this.logger.debug("WebSocket: WebSocket server stopped OK");
            }
            catch (System.Exception ex)
            {
                this.logger.trace("WebSocket: exception " + ex.Message);
            }
            this.logger.trace("WebSocket: Stopped");
        }
        public void Dispose()
        {
            this.logger.trace("WebSocket: Disposing");
            if (this.wsServer != null)
            {
                this.wsServer.Dispose();
                // Clearing the field makes a second Dispose do nothing.
                this.wsServer = null;
            }
            this.logger.trace("WebSocket: Disposed");
        }
        private void Broadcast(string message)
        {
            this.logger.trace("\tNotification: " + message);
            // The lock is held for the whole loop, so no client is added or removed while the
            // message is being sent.
            lock (this.wsClientsLock)
            {
                foreach (Alchemy.Classes.UserContext client in this.wsClients)
                {
                    // Sending message to all connected clients
                    client.Send(message);
                }
            }
        }
        public void Broadcast(JsonRpcEvent Event)
        {
            // The event goes out as its ToString text to every connected client.
            this.Broadcast(Event.ToString());
        }
        private void OnConnect(Alchemy.Classes.UserContext context)
        {
            this.logger.trace("WebSocket: Preparing to accept a new client");
        }
        private void OnConnected(Alchemy.Classes.UserContext context)
        {
            this.logger.info(string.Format("WebSocket: Accepted new client {0}", context.ClientAddress.ToString()));
            lock (this.wsClientsLock)
            {
                this.wsClients.Add(context);
            }
        }
        private void OnReceive(Alchemy.Classes.UserContext context)
        {
            JsonRpcRequest request = null;
            JsonRpc response = null;
            string text = null;
            try
            {
                // Receiving the message
                text = context.DataFrame.ToString();
                this.logger.debug("WebSocket --> {0}", text);
                request = JsonRpcRequest.Create(context, text);
            }
            catch (System.Exception ex)
            {
                this.logger.info(string.Format("WebSocket:invalid request ({0})", ex.Message));
                // A parse error is created without the request, so the reply cannot echo the
                // request id.
                response = JsonRpcError.Create(JsonRpcError.Codes.Parse_error);
            }
            // Three outcomes are possible: a parse exception has already set Parse_error, a null
            // request gives Invalid_Request, and otherwise the request is dispatched. Response is
            // therefore never null when the reply is sent.
            if (response == null)
            {
                if (request == null)
                {
                    this.logger.trace(string.Format("WebSocket:invalid content in receive"));
                    response = JsonRpcError.Create(JsonRpcError.Codes.Invalid_Request);
                }
                else
                {
                    try
                    {
                        // Matching ignores case: for example "PCSC.Reader.1.Connect" becomes
                        // "pcsc.reader.1.connect" and goes to PcscCommands.
                        string method = request.Method.ToLower();
                        if (method.StartsWith("reader.") || method.StartsWith("readers."))
                            response = ReaderCommands.ProcessClientRequest(request);
                        else if (method.StartsWith("pcsc."))
                            response = PcscCommands.ProcessClientRequest(request);
                        else
                            response = JsonRpcError.Create(request, JsonRpcError.Codes.Method_not_found);
                    }
                    catch (System.Exception ex)
                    {
                        this.logger.info(string.Format("WebSocket:request execution failed ({0})", ex.Message));
                        // Any exception from a handler becomes Internal_error tied to the request,
                        // so the client still receives an answer.
                        response = JsonRpcError.Create(request, JsonRpcError.Codes.Internal_error);
                    }
                }
            }
            // Sending the answer
            text = response.ToString();
            this.logger.debug("WebSocket <-- {0}", text);
            context.Send(text);
        }
        private void OnSend(Alchemy.Classes.UserContext context)
        {
        }
        /// <summary>
        /// The PC/SC owner is looked up by the client's address string, while owners are kept by
        /// token: none is found, and the client's PC/SC sessions end with their idle timer.
        /// </summary>
        private void OnDisconnect(Alchemy.Classes.UserContext context)
        {
            CompanionService.Pcsc.PcscPersistentOwner owner = CompanionService.Pcsc.PcscCommon.GetClient(context.ClientAddress.ToString());
            // Dropping the owner's session and removing the client both happen under the client
            // lock; an exception inside is swallowed after the loss is logged.
            lock (this.wsClientsLock)
            { 
                try
                {
                    if (owner != null)
                        PcscCommands.DropClient(owner);
                    this.wsClients.Remove(context);
                    this.logger.info(string.Format("WebSocket: Lost client {0}", context.ClientAddress.ToString()));
                }
                catch
                {
                    this.logger.info(string.Format("WebSocket: Lost client {0}", context.ClientAddress.ToString()));
                }
            }
        }
        private void Looper()
        {
        }
    }
}
