// Stand-in for the TouchSocket library (not served here): only the UDP members that
// GloveShowLink and FirmwareUpdateWindow call, over System.Net.Sockets.
using System.Net;
using System.Net.Sockets;
using TouchSocket.Core;
using TouchSocket.Sockets;

namespace TouchSocket.Sockets
{
    public class IPHost
    {
        public int Port { get; }

        public IPHost(int port)
        {
            Port = port;
        }
    }

    public class NormalUdpDataHandlingAdapter
    {
    }

    public class UdpReceivedDataEventArgs : EventArgs
    {
        public EndPoint EndPoint { get; }
        public byte[] Data { get; }

        public UdpReceivedDataEventArgs(EndPoint endPoint, byte[] data)
        {
            EndPoint = endPoint;
            Data = data;
        }
    }

    /// <summary>
    /// A UDP socket bound to the configured local port that sends datagrams and hands each one it
    /// receives to Received.
    /// </summary>
    public class UdpSession : IDisposable
    {
        private UdpClient _client;
        private TouchSocketConfig _config;

        public Func<UdpSession, UdpReceivedDataEventArgs, Task> Received { get; set; }

        public void Setup(TouchSocketConfig config)
        {
            _config = config;
        }

        public void Start()
        {
            _client = new UdpClient(new IPEndPoint(IPAddress.Any, _config?.BindIPHost?.Port ?? 0));
            _ = ReceiveLoop(_client);
        }

        private async Task ReceiveLoop(UdpClient client)
        {
            try
            {
                while (true)
                {
                    var result = await client.ReceiveAsync();
                    if (Received != null)
                    {
                        await Received(this, new UdpReceivedDataEventArgs(result.RemoteEndPoint, result.Buffer));
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
        }

        // A datagram sent to a session that is stopped, or that stops during the send, is dropped.
        public void Send(IPEndPoint endPoint, byte[] data)
        {
            try
            {
                _client?.Send(data, data.Length, endPoint);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
        }

        public void Stop()
        {
            _client?.Close();
            _client = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}

namespace TouchSocket.Core
{
    public class TouchSocketConfig
    {
        public IPHost BindIPHost { get; private set; }

        public TouchSocketConfig SetBindIPHost(IPHost host)
        {
            BindIPHost = host;
            return this;
        }

        public TouchSocketConfig SetUdpDataHandlingAdapter(Func<NormalUdpDataHandlingAdapter> adapter)
        {
            // The adapter factory is ignored in this stub, so datagrams reach Received as plain
            // byte arrays. In TouchSocket the config keeps the factory for the session's data
            // handling.
            return this;
        }
    }

    public static class StringExtension
    {
        public static bool IsNullOrEmpty(this string text)
        {
            return string.IsNullOrEmpty(text);
        }
    }
}
