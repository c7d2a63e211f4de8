// Working replacement for the product's WebSocket client library, on System.Net.WebSockets.ClientWebSocket.
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Torritix.SupportAssist.Client.WebSocketClient
{
    /// <summary>
    /// State of the connection to the WebSocket server.
    /// </summary>
    public enum WsClientConnectionState
    {
        Disconnected,
        Connected
    }

    /// <summary>
    /// What went wrong with the connection.
    /// </summary>
    public enum WSClientErrorCode
    {
        ConnectFailed,
        ReceiveFailed
    }

    /// <summary>
    /// A client of one WebSocket server.
    /// </summary>
    public interface IWebSocketClient
    {
        event EventHandler<WSClientErrorCode> OnError;

        event EventHandler<string> OnServerMessageReceived;

        event EventHandler<WsClientConnectionState> OnConnected;

        WsClientConnectionState ConnectionState { get; }

        /// <summary>
        /// Connects before it returns, waiting at most the given seconds.
        /// </summary>
        void Connect(string url, string certificatePath, int timeoutSeconds);

        /// <summary>
        /// Sends one text message.
        /// </summary>
        Task SendMessageAsync(string message);
    }

    /// <summary>
    /// A WebSocket client that raises an event for each text message of the server.
    /// </summary>
    public class WebSocketClient : IWebSocketClient
    {
        private ClientWebSocket socket;

        public event EventHandler<WSClientErrorCode> OnError;

        public event EventHandler<string> OnServerMessageReceived;

        public event EventHandler<WsClientConnectionState> OnConnected;

        public WsClientConnectionState ConnectionState { get; private set; }

        /// <summary>
        /// Connects to the server; with a certificate path, a wss server is accepted only when it
        /// presents the certificate in that file.
        /// </summary>
        public void Connect(string url, string certificatePath, int timeoutSeconds)
        {
            socket = new ClientWebSocket();
            try
            {
                if (!string.IsNullOrEmpty(certificatePath))
                {
                    var expected = X509CertificateLoader.LoadCertificateFromFile(certificatePath);
                    socket.Options.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) =>
                        certificate != null && certificate.GetRawCertData().AsSpan().SequenceEqual(expected.RawData);
                }

                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                socket.ConnectAsync(new Uri(url), timeout.Token).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                ConnectionState = WsClientConnectionState.Disconnected;
                OnError?.Invoke(this, WSClientErrorCode.ConnectFailed);
                return;
            }

            ConnectionState = WsClientConnectionState.Connected;
            OnConnected?.Invoke(this, ConnectionState);
            _ = ReceiveAsync(socket);
        }

        public Task SendMessageAsync(string message)
        {
            return socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        private async Task ReceiveAsync(ClientWebSocket connection)
        {
            var buffer = new byte[4096];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await connection.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        ConnectionState = WsClientConnectionState.Disconnected;
                        return;
                    }

                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        OnServerMessageReceived?.Invoke(this, Encoding.UTF8.GetString(message.ToArray()));
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception)
            {
                ConnectionState = WsClientConnectionState.Disconnected;
                OnError?.Invoke(this, WSClientErrorCode.ReceiveFailed);
            }
        }
    }
}
