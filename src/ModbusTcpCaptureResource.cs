/*
 * Wraps an NModbus stream resource, passing every call through to the inner stream while reporting
 * sent bytes and reassembled received frames to two callbacks. Each write is reported once, as a
 * copy of the written slice, after the inner write returns. Reads append each chunk to a shared
 * buffer under a lock and cut complete Modbus TCP frames from it using the MBAP length field.
 * DiscardInBuffer empties that buffer as well, so stale bytes never join the next response.
 */
using System.Linq;
using NModbus.IO;

namespace Communications_tool;

/// <summary>
/// NModbus stream wrapper that records the physical TCP transmit and receive frames.
/// </summary>
internal sealed class ModbusTcpCaptureResource : IStreamResource
{
    private readonly IStreamResource inner;
    private readonly Action<byte[]> onTransmit;
    private readonly Action<byte[]> onReceive;
    private readonly List<byte> receiveBuffer = new();
    private readonly object receiveSync = new();

    public ModbusTcpCaptureResource(IStreamResource inner, Action<byte[]> onTransmit, Action<byte[]> onReceive)
    {
        this.inner = inner;
        this.onTransmit = onTransmit;
        this.onReceive = onReceive;
    }

    public int InfiniteTimeout => inner.InfiniteTimeout;

    public int ReadTimeout
    {
        get => inner.ReadTimeout;
        set => inner.ReadTimeout = value;
    }

    public int WriteTimeout
    {
        get => inner.WriteTimeout;
        set => inner.WriteTimeout = value;
    }

    public void DiscardInBuffer()
    {
        inner.DiscardInBuffer();
        lock (receiveSync) receiveBuffer.Clear();
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        int bytes = inner.Read(buffer, offset, count);
        if (bytes > 0)
        {
            lock (receiveSync)
            {
                receiveBuffer.AddRange(buffer.Skip(offset).Take(bytes));
                while (receiveBuffer.Count >= 6)
                {
                    // Bytes 4 and 5 of the MBAP header hold the big-endian count of the bytes that
                    // follow the 6-byte header, so a length of 6 gives a 12-byte frame.
                    int protocolLength = (receiveBuffer[4] << 8) | receiveBuffer[5];
                    int frameLength = 6 + protocolLength;
                    // A length under 2 or a frame over 260 bytes is treated as invalid, so the
                    // whole buffer is reported as one chunk and dropped, and later reads start
                    // over.
                    if (protocolLength < 2 || frameLength > 260)
                    {
                        byte[] invalidFrame = receiveBuffer.ToArray();
                        receiveBuffer.Clear();
                        onReceive(invalidFrame);
                        break;
                    }
                    // A partial frame stays buffered until a later Read brings the rest.
                    if (receiveBuffer.Count < frameLength) break;
                    byte[] frame = receiveBuffer.Take(frameLength).ToArray();
                    receiveBuffer.RemoveRange(0, frameLength);
                    onReceive(frame);
                }
            }
        }
        return bytes;
    }
    public void Write(byte[] buffer, int offset, int count)
    {
        // The copy holds only the requested slice, so the callback never sees the rest of the
        // caller's buffer.
        byte[] sent = buffer.Skip(offset).Take(count).ToArray();
        inner.Write(buffer, offset, count);
        onTransmit(sent);
    }

    public void Dispose() => inner?.Dispose();
}
