/*
 * Stand-in for the NModbus package, which no registry reachable here serves: the stream-resource
 * side of it. IStreamResource holds exactly the members ModbusTcpCaptureResource implements, and
 * TcpClientAdapter passes them on to a TcpClient's network stream.
 */
using System.Net.Sockets;

namespace NModbus.IO
{
    public interface IStreamResource : IDisposable
    {
        int InfiniteTimeout { get; }
        int ReadTimeout { get; set; }
        int WriteTimeout { get; set; }
        void DiscardInBuffer();
        int Read(byte[] buffer, int offset, int count);
        void Write(byte[] buffer, int offset, int count);
    }

    public class TcpClientAdapter : IStreamResource
    {
        private readonly TcpClient tcpClient;

        public TcpClientAdapter(TcpClient tcpClient) => this.tcpClient = tcpClient;

        public int InfiniteTimeout => Timeout.Infinite;

        public int ReadTimeout
        {
            get => tcpClient.GetStream().ReadTimeout;
            set => tcpClient.GetStream().ReadTimeout = value;
        }

        public int WriteTimeout
        {
            get => tcpClient.GetStream().WriteTimeout;
            set => tcpClient.GetStream().WriteTimeout = value;
        }

        public void DiscardInBuffer() => tcpClient.GetStream().Flush();

        public int Read(byte[] buffer, int offset, int count) => tcpClient.GetStream().Read(buffer, offset, count);

        public void Write(byte[] buffer, int offset, int count) => tcpClient.GetStream().Write(buffer, offset, count);

        public void Dispose() => tcpClient.Dispose();
    }
}
