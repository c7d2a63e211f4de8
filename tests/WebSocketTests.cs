/*
 * Tests drive an AppWireProcess through Send/Receive key-value messages, checking that
 * SetUpWebSocket connects to a loopback HttpListener and relays text both ways, and that a failed
 * connection yields a WebSocketError event followed by False.
 */
using System.Net.WebSockets;
using System.Text;
using Xunit;

namespace Torritix.SupportAssist.Client.AppWire.Tests
{
    public class WebSocketTests
    {
        [Fact]
        public async Task BridgesMessagesBothWays()
        {
            var url = AppWireProcess.FreeLoopbackUrl();
            using var listener = AppWireProcess.Listen(url);
            using var appWire = new AppWireProcess("{\"CertificatePath\":null}");
            // Replaces the first four characters with "ws", so an http URL becomes the matching ws
            // URL.
            appWire.Send("SetUpWebSocket", "ws" + url.Substring(4));
            // The listener accepts the upgrade before the SetUpWebSocket reply is read.
            var server = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
            Assert.Equal(KeyValuePair.Create("SetUpWebSocket", "True"), appWire.Receive());

            appWire.Send("InvokeWebSocket", "ping");
            // Sixteen bytes hold the four-byte "ping"; received.Count trims the decode to what
            // arrived.
            var buffer = new byte[16];
            var received = await server.ReceiveAsync(buffer, CancellationToken.None);
            Assert.Equal("ping", Encoding.UTF8.GetString(buffer, 0, received.Count));

            await server.SendAsync(Encoding.UTF8.GetBytes("pong"), WebSocketMessageType.Text, true, CancellationToken.None);
            Assert.Equal(KeyValuePair.Create("FromSocket", "pong"), appWire.Receive());
        }

        [Fact]
        public void AnswersFalseWhereNoServerListens()
        {
            using var appWire = new AppWireProcess("{\"CertificatePath\":null}");
            appWire.Send("SetUpWebSocket", "ws" + AppWireProcess.FreeLoopbackUrl().Substring(4));
            // The test expects the FromSocket error before the False reply.
            Assert.Equal(KeyValuePair.Create("FromSocket", "WebSocketError"), appWire.Receive());
            Assert.Equal(KeyValuePair.Create("SetUpWebSocket", "False"), appWire.Receive());
        }
    }
}
