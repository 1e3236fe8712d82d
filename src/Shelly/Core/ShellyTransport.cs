using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.Shelly.Core
{
    /// <summary>Plain HTTP GET to a device.</summary>
    public interface IShellyHttp
    {
        Task<ShellyHttpResult> GetAsync(string host, string pathAndQuery, string authorization, CancellationToken token);
    }

    /// <summary>Opens the RPC WebSocket of a device.</summary>
    public interface IShellySocketFactory
    {
        Task<IShellySocket> ConnectAsync(string host, CancellationToken token);
    }

    /// <summary>One RPC WebSocket: one text message per call.</summary>
    public interface IShellySocket : IDisposable
    {
        Task SendAsync(string message, CancellationToken token);

        /// <summary>The next text message; null once the peer closed the socket.</summary>
        Task<string> ReceiveAsync(CancellationToken token);
    }

    /// <summary>Connects <c>ws://{host}/rpc</c> with <see cref="ClientWebSocket"/>.</summary>
    public sealed class WebSocketShellySocketFactory : IShellySocketFactory
    {
        public async Task<IShellySocket> ConnectAsync(string host, CancellationToken token)
        {
            ClientWebSocket socket = new ClientWebSocket();
            try
            {
                await socket.ConnectAsync(new Uri("ws://" + host + "/rpc"), token).ConfigureAwait(false);
                return new WebSocketShellySocket(socket);
            }
            catch
            {
                // A failed or cancelled connect disposes the socket before rethrowing, so the
                // caller never receives a socket that did not connect.
                socket.Dispose();
                throw;
            }
        }

        private sealed class WebSocketShellySocket : IShellySocket
        {
            private readonly ClientWebSocket _socket;

            public WebSocketShellySocket(ClientWebSocket socket)
            {
                _socket = socket;
            }

            public Task SendAsync(string message, CancellationToken token)
            {
                return _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, token);
            }

            public async Task<string> ReceiveAsync(CancellationToken token)
            {
                // Each call gets a fresh 8 KB buffer. A longer message arrives in chunks that are
                // appended to the stream until EndOfMessage, so a 20 000-byte message takes at
                // least three reads.
                byte[] buffer = new byte[8192];
                using (MemoryStream message = new MemoryStream())
                {
                    while (true)
                    {
                        WebSocketReceiveResult result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                        // A close frame ends the call with null and drops any bytes already
                        // gathered for the current message.
                        if (result.MessageType == WebSocketMessageType.Close) return null;
                        message.Write(buffer, 0, result.Count);
                        if (result.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
                    }
                }
            }

            public void Dispose()
            {
                _socket.Dispose();
            }
        }
    }
}
