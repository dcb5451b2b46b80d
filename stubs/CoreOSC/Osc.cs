// Stand-in for the CoreOSC library (not served here): only what OSCManager calls, an OSC 1.0
// message with float32/string arguments and a UDP sender, written from the OSC 1.0 spec.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CoreOSC
{
    /// <summary>
    /// One OSC message: an address pattern and its arguments (float or string).
    /// </summary>
    public class OscMessage
    {
        public string Address { get; }
        public object[] Arguments { get; }

        public OscMessage(string address, params object[] arguments)
        {
            Address = address;
            Arguments = arguments;
        }

        /// <summary>
        /// Encodes the message: address, type tag string (",f..."), then the arguments; strings
        /// null-terminated and padded to 4 bytes, floats big-endian 32-bit.
        /// </summary>
        public byte[] GetBytes()
        {
            var tags = new StringBuilder(",");
            var data = new List<byte>();
            foreach (var argument in Arguments)
            {
                var word = new byte[4];
                switch (argument)
                {
                    case float f:
                        tags.Append('f');
                        BinaryPrimitives.WriteSingleBigEndian(word, f);
                        data.AddRange(word);
                        break;
                    case string s:
                        tags.Append('s');
                        AddString(data, s);
                        break;
                    default:
                        throw new ArgumentException($"OSC argument type {argument?.GetType()} is not supported");
                }
            }
            var bytes = new List<byte>();
            AddString(bytes, Address);
            AddString(bytes, tags.ToString());
            bytes.AddRange(data);
            return bytes.ToArray();
        }

        private static void AddString(List<byte> bytes, string text)
        {
            bytes.AddRange(Encoding.ASCII.GetBytes(text));
            // At least one null, then up to the next multiple of 4.
            do
            {
                bytes.Add(0);
            } while (bytes.Count % 4 != 0);
        }
    }

    /// <summary>
    /// Sends OSC messages as UDP datagrams to one address and port.
    /// </summary>
    public class UDPSender
    {
        private readonly UdpClient _client = new UdpClient();
        private readonly IPEndPoint _target;

        public string Address { get; }
        public int Port { get; }

        public UDPSender(string address, int port)
        {
            Address = address;
            Port = port;
            _target = new IPEndPoint(IPAddress.Parse(address), port);
        }

        public void Send(OscMessage message)
        {
            var bytes = message.GetBytes();
            _client.Send(bytes, bytes.Length, _target);
        }

        public void Close()
        {
            _client.Close();
        }
    }
}
