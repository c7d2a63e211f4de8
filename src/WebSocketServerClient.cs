using Torritix.SupportAssist.Client.AppWire.Utility;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.WebSocketClient;
using System.Timers;

namespace Torritix.SupportAssist.Client.AppWire
{
    public sealed class WebSocketServerClient
    {
        public string WebSocketGUID { get; set; }

        private readonly ILogger Logger = LogManager.GetLogger(typeof(WebSocketServerClient));
        public IWebSocketClient WSClientConnection { get; set; } = new WebSocketClient.WebSocketClient();

        private System.Timers.Timer timer;

        /// <summary>
        /// Initiate web socket request to start server
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public bool ConnectionSetup(string url)
        {
            // Handlers are removed before they are added, so calling this again delivers each
            // event once.
            WSClientConnection.OnError -= WSClientConnection_OnError;
            WSClientConnection.OnServerMessageReceived -= WSClientConnection_OnServerMessageReceived;
            WSClientConnection.OnConnected -= WebSocketClient_OnConnected;
            WSClientConnection.OnError += WSClientConnection_OnError;
            WSClientConnection.OnServerMessageReceived += WSClientConnection_OnServerMessageReceived;
            WSClientConnection.OnConnected += WebSocketClient_OnConnected;
            // The connection is given 30 as its third argument and may use the certificate path
            // from the launch arguments when it is present.
            WSClientConnection.Connect(url, AppServiceConstants.LaunchArguments?.CertificatePath, 30);
            // Success is read from the state right after Connect returns, so this is true only if
            // Connect finished connecting before returning.
            return WSClientConnection.ConnectionState == WsClientConnectionState.Connected;
        }

        private void WSClientConnection_OnError(object sender, WSClientErrorCode e)
        {
            Logger.Error($"WSClient : connection error : {e}");
            AppWireService.SendMessageToUIAsync("FromSocket", "WebSocketError");
        }

        private void WSClientConnection_OnServerMessageReceived(object sender, string response)
        {
            // Empty server messages are dropped and not forwarded to the UI.
            if (string.IsNullOrEmpty(response))
                return;
            AppWireService.SendMessageToUIAsync("FromSocket", response);
        }

        private void WebSocketClient_OnConnected(object sender, WsClientConnectionState e)
        {
            Logger.Info("WSClient : WS opened");
            // Each connect event replaces the 25-second keep-alive timer of the connect before it.
            timer?.Dispose();
            timer = new System.Timers.Timer(25000);
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        /// <summary>
        /// Timer elapse function
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            SendIsAlive(sender, e);
        }

        /// <summary>
        /// Fuction to send isalive status
        /// </summary>
        /// <param name="o"></param>
        /// <param name="e"></param>
        private void SendIsAlive(object o, ElapsedEventArgs e)
        {
            AppWireService.SendMessageToUIAsync("IsAlive", "IsAlive");
        }

        /// <summary>
        /// This method is used to send messages to the web socket server
        /// </summary>
        /// <param name="message"></param>
        public void SendMessageToWebSocketServer(string message)
        {
            // The send is not awaited; its failures do not reach this caller.
            WSClientConnection?.SendMessageAsync(message);
        }
    }
}
