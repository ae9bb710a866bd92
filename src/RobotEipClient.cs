/*
 * Drives an EtherNet/IP client by hand. RegisterSession opens TCP and gets a session handle.
 * ForwardOpen sends a connection request through SendRRData and, if it succeeds, starts two UDP
 * loops; ForwardClose and UnRegisterSession undo these steps in reverse. Every TCP request passes
 * through SendEncapsulation, which blocks until the whole reply is read. The send loop builds
 * output packets from O_T_IOData, the receive loop copies matching input into T_O_IOData, and
 * dataSync guards both copies.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Communications_tool;

/// <summary>
/// Expected call order is RegisterSession (ForwardOpen calls it if needed), ForwardOpen, then
/// ForwardClose and UnRegisterSession; Dispose runs the last two.
/// </summary>
public sealed class RobotEipClient : IDisposable
{
    private const ushort EtherNetIpPort = 44818;
    private const ushort ImplicitMessagingPort = 2222;
    private const ushort SendRrData = 0x006F;
    private const ushort RegisterSessionCommand = 0x0065;
    private const ushort UnregisterSessionCommand = 0x0066;
    private const ushort ConnectedAddressItem = 0x8002;
    private const ushort ConnectedDataItem = 0x00B1;
    private const ushort UnconnectedDataItem = 0x00B2;
    private const ushort SocketAddressInfoTargetToOriginator = 0x8001;
    private const ushort AddressFamilyInterNetwork = 2;

    /// <summary>
    /// Held by GetInputSnapshot and the receive loop around T_O_IOData, and by BuildOutputPacket
    /// around its read of O_T_IOData, so each copy sees one whole packet's bytes.
    /// </summary>
    private readonly object dataSync = new();
    private TcpClient? tcpClient;
    private NetworkStream? stream;
    private UdpClient? udpReceiver;
    private CancellationTokenSource? udpCts;
    private Task? receiveTask;
    private Task? sendTask;
    /// <summary>
    /// Zero means no session; RegisterSession rejects a zero handle from the target, and only
    /// UnRegisterSession resets it to zero.
    /// </summary>
    private uint sessionHandle;
    /// <summary>
    /// Filled with random values for the request, then overwritten with the IDs from the
    /// ForwardOpen reply; the O→T ID is stamped into every output packet and the T→O ID filters
    /// incoming ones.
    /// </summary>
    private uint connectionIdOriginatorToTarget;
    private uint connectionIdTargetToOriginator;
    /// <summary>
    /// Reused unchanged by BuildForwardCloseRequest, so a close names the same connection the open
    /// created.
    /// </summary>
    private ushort connectionSerialNumber;
    /// <summary>
    /// Both sequence counters are pre-incremented per packet and wrap to zero in the default
    /// unchecked context.
    /// </summary>
    private ushort outputSequence;
    private uint packetSequence;
    /// <summary>
    /// Set only after the UDP loops have started, so Dispose attempts ForwardClose only for a
    /// connection that fully opened.
    /// </summary>
    private bool forwardOpenCompleted;
    /// <summary>
    /// IPv4 address of the local TCP endpoint, used as the interface when joining the multicast
    /// group.
    /// </summary>
    private IPAddress? localIPAddress;
    private IPAddress? multicastAddress;

    public bool O_T_VariableLength { get; set; }
    public bool T_O_VariableLength { get; set; }
    public bool O_T_OwnerRedundant { get; set; }
    public bool T_O_OwnerRedundant { get; set; }

    /// <summary>
    /// Clamps length to 0..512, the buffer size: -5 gives an empty array and 1000 gives 512 bytes.
    /// </summary>
    public byte[] GetInputSnapshot(int length)
    {
        int copyLength = Math.Min(Math.Max(0, length), T_O_IOData.Length);
        var snapshot = new byte[copyLength];

        lock (dataSync)
            Buffer.BlockCopy(T_O_IOData, 0, snapshot, 0, copyLength);

        return snapshot;
    }

    public uint RegisterSession(string ipAddress)
    {
        // Returns the held handle without reconnecting, so ipAddress is ignored on repeated calls.
        if (sessionHandle != 0)
            return sessionHandle;

        IPAddress = ipAddress;
        // A client left by an earlier failed attempt is released before it is replaced.
        tcpClient?.Dispose();
        tcpClient = new TcpClient { NoDelay = true };

        // Waits at most 3 seconds; a refused connection surfaces from Wait as an
        // AggregateException rather than this TimeoutException.
        if (!tcpClient.ConnectAsync(IPAddress, TCPPort).Wait(TimeSpan.FromSeconds(3)))
            throw new TimeoutException($"EtherNet/IP TCP {TCPPort} connection timed out.");

        if (tcpClient.Client.LocalEndPoint is IPEndPoint localEndPoint &&
            localEndPoint.Address.AddressFamily == AddressFamily.InterNetwork)
            localIPAddress = localEndPoint.Address;

        stream = tcpClient.GetStream();
        // Replies are awaited as long as the connect at most, so a target that stays silent
        // cannot block a command or the teardown forever.
        stream.ReadTimeout = 3000;

        byte[] body = [1, 0, 0, 0];
        // Session 0 is sent because no handle exists yet; the reply carries the new one.
        byte[] response = SendEncapsulation(RegisterSessionCommand, session: 0, body);
        EnsureEncapsulationSuccess(response);
        // The handle sits at header offset 4, the same place SendEncapsulation writes the session.
        sessionHandle = BinaryPrimitives.ReadUInt32LittleEndian(response.AsSpan(4, 4));
        if (sessionHandle == 0)
            throw new InvalidOperationException("EtherNet/IP RegisterSession returned an empty session handle.");

        return sessionHandle;
    }

    public void ForwardOpen()
    {
        // Registers implicitly with the IPAddress property when no session exists.
        if (sessionHandle == 0)
            RegisterSession(IPAddress);
        if (stream is null)
            throw new InvalidOperationException("EtherNet/IP TCP session is not available.");
        // The connection size field has 9 bits (max 511) and may include up to 6 header bytes, so
        // 505 + 6 = 511 is the largest that fits.
        if (O_T_Length > 505 || T_O_Length > 505)
            throw new InvalidOperationException("Standard ForwardOpen supports at most 505 data bytes.");

        // Random IDs go into the request; the target's reply decides the IDs actually used. The
        // serial is drawn from 2..65534.
        connectionIdOriginatorToTarget = RandomUInt32();
        connectionIdTargetToOriginator = RandomUInt32();
        connectionSerialNumber = (ushort)RandomNumberGenerator.GetInt32(2, ushort.MaxValue);

        byte[] request = BuildForwardOpenRequest();
        // The socket-address item advertises OriginatorUDPPort as the port for T→O traffic.
        byte[] response = SendEncapsulation(SendRrData, sessionHandle, BuildRrDataBody(request, includeTargetToOriginatorSocketAddress: true));
        EnsureEncapsulationSuccess(response);

        // 52 bytes reaches the end of the T→O ID: 24-byte header, 8 bytes of interface handle and
        // timeout, item count at 30, 4-byte null address item, 4-byte data item header, 4-byte CIP
        // reply header at 40, then O→T ID at 44 and T→O ID at 48.
        if (response.Length < 52)
            throw new InvalidDataException("EtherNet/IP ForwardOpen response is too short.");

        connectionIdOriginatorToTarget = BinaryPrimitives.ReadUInt32LittleEndian(response.AsSpan(44, 4));
        connectionIdTargetToOriginator = BinaryPrimitives.ReadUInt32LittleEndian(response.AsSpan(48, 4));
        // Must run before StartUdpLoops, which reads TargetUDPPort and multicastAddress.
        ReadTargetSocketAddress(response);
        StartUdpLoops();
        forwardOpenCompleted = true;
    }

    public void ForwardClose()
    {
        // UDP loops are stopped first, even when no connection was open.
        StopUdpLoops();
        if (!forwardOpenCompleted || stream is null || sessionHandle == 0)
            return;

        try
        {
            byte[] request = BuildForwardCloseRequest();
            byte[] response = SendEncapsulation(SendRrData, sessionHandle, BuildRrDataBody(request));
            EnsureEncapsulationSuccess(response);
        }
        finally
        {
            // Cleared whether the close succeeded or threw; any exception still propagates to the
            // caller.
            forwardOpenCompleted = false;
        }
    }

    /// <summary>
    /// Best effort: errors from the unregister command are swallowed and the TCP objects are always
    /// released, so a later RegisterSession starts fresh.
    /// </summary>
    public void UnRegisterSession()
    {
        StopUdpLoops();
        if (stream is not null && sessionHandle != 0)
        {
            try
            {
                SendEncapsulation(UnregisterSessionCommand, sessionHandle, Array.Empty<byte>());
            }
            catch
            {
            }
        }

        sessionHandle = 0;
        stream?.Dispose();
        stream = null;
        tcpClient?.Dispose();
        tcpClient = null;
        localIPAddress = null;
    }

    public void Dispose()
    {
        try
        {
            // ForwardClose errors are ignored so teardown always reaches UnRegisterSession.
            if (forwardOpenCompleted)
                ForwardClose();
        }
        catch
        {
        }

        UnRegisterSession();
        GC.SuppressFinalize(this);
    }

    public string IPAddress { get; set; } = "192.168.0.202";
    public ushort TCPPort { get; set; } = EtherNetIpPort;
    /// <summary>
    /// Starts at the default port and is replaced by the port in the ForwardOpen reply's
    /// socket-address item when one is present.
    /// </summary>
    public ushort TargetUDPPort { get; private set; } = ImplicitMessagingPort;
    public ushort OriginatorUDPPort { get; set; } = ImplicitMessagingPort;
    public byte AssemblyObjectClass { get; set; } = 4;
    public byte ConfigurationAssemblyInstanceID { get; set; } = 1;
    public byte O_T_InstanceID { get; set; } = 100;
    public byte T_O_InstanceID { get; set; } = 101;
    /// <summary>
    /// Data bytes only; ForwardOpen adds the real-time header size when encoding the connection
    /// size.
    /// </summary>
    public ushort O_T_Length { get; set; } = 256;
    public ushort T_O_Length { get; set; } = 256;
    public Sres.Net.EEIP.ConnectionType O_T_ConnectionType { get; set; } = Sres.Net.EEIP.ConnectionType.Point_to_Point;
    public Sres.Net.EEIP.ConnectionType T_O_ConnectionType { get; set; } = Sres.Net.EEIP.ConnectionType.Multicast;
    public Sres.Net.EEIP.Priority O_T_Priority { get; set; } = Sres.Net.EEIP.Priority.Scheduled;
    public Sres.Net.EEIP.Priority T_O_Priority { get; set; } = Sres.Net.EEIP.Priority.Scheduled;
    public Sres.Net.EEIP.RealTimeFormat O_T_RealTimeFormat { get; set; } = Sres.Net.EEIP.RealTimeFormat.Header32Bit;
    public Sres.Net.EEIP.RealTimeFormat T_O_RealTimeFormat { get; set; }
    /// <summary>
    /// Treated as microseconds by the send loop: 100_000 gives a 100 ms period.
    /// </summary>
    public uint RequestedPacketRate_O_T { get; set; } = 100_000;
    public uint RequestedPacketRate_T_O { get; set; } = 100_000;
    /// <summary>
    /// Handlers get a copy of each frame plus a transport label; UDP frames may be raised on
    /// thread-pool threads, so UI handlers must marshal to the UI thread.
    /// </summary>
    public event Action<byte[], string>? FrameTransmitted;
    public event Action<byte[], string>? FrameReceived;
    /// <summary>
    /// Fixed 512-byte buffers: only the first O_T_Length bytes of output are sent, and input past
    /// the last packet's data is zero.
    /// </summary>
    public byte[] O_T_IOData { get; } = new byte[512];
    public byte[] T_O_IOData { get; } = new byte[512];

    /// <summary>
    /// Builds the little-endian CIP request: a fixed prefix, the connection IDs and serial, a rate
    /// and parameter word per direction, then the connection path. With both directions non-Null it
    /// is 50 bytes.
    /// </summary>
    private byte[] BuildForwardOpenRequest()
    {
        var data = new List<byte>(64)
        {
            0x54,
            0x02,
            0x20, 0x06,
            0x24, 0x01,
            0x03,
            0xFA
        };

        AddUInt32(data, connectionIdOriginatorToTarget);
        AddUInt32(data, connectionIdTargetToOriginator);
        AddUInt16(data, connectionSerialNumber);
        AddUInt16(data, 0x00FF);
        AddUInt32(data, 0xFFFFFFFF);
        data.Add(0x03);
        data.Add(0);
        data.Add(0);
        data.Add(0);

        AddUInt32(data, RequestedPacketRate_O_T);
        // The size includes the real-time header: O_T_Length 256 with Header32Bit encodes 256 + 6
        // = 262.
        AddUInt16(data, EncodeNetworkConnectionParameters(
            checked((ushort)(O_T_Length + GetHeaderOffset(O_T_RealTimeFormat))),
            O_T_VariableLength,
            O_T_Priority,
            O_T_ConnectionType,
            O_T_OwnerRedundant));

        AddUInt32(data, RequestedPacketRate_T_O);
        AddUInt16(data, EncodeNetworkConnectionParameters(
            checked((ushort)(T_O_Length + GetHeaderOffset(T_O_RealTimeFormat))),
            T_O_VariableLength,
            T_O_Priority,
            T_O_ConnectionType,
            T_O_OwnerRedundant));

        data.Add(0x01);

        // Each path segment is two bytes, one word: class and configuration instance give 2, and
        // each non-Null direction adds one, so both directions give 4 words and 8 bytes.
        int pathWords = 2 + (O_T_ConnectionType == Sres.Net.EEIP.ConnectionType.Null ? 0 : 1)
                         + (T_O_ConnectionType == Sres.Net.EEIP.ConnectionType.Null ? 0 : 1);
        data.Add((byte)pathWords);
        // Each segment is a tag byte followed by its value: assembly class, configuration
        // instance, then the O→T and T→O instances.
        data.Add(0x20);
        data.Add(AssemblyObjectClass);
        data.Add(0x24);
        data.Add(ConfigurationAssemblyInstanceID);
        if (O_T_ConnectionType != Sres.Net.EEIP.ConnectionType.Null)
        {
            data.Add(0x2C);
            data.Add(O_T_InstanceID);
        }
        if (T_O_ConnectionType != Sres.Net.EEIP.ConnectionType.Null)
        {
            data.Add(0x2C);
            data.Add(T_O_InstanceID);
        }

        return data.ToArray();
    }

    /// <summary>
    /// Repeats the serial number, the two values written after it in the open request, and the same
    /// connection path as BuildForwardOpenRequest.
    /// </summary>
    private byte[] BuildForwardCloseRequest()
    {
        var data = new List<byte>(32)
        {
            0x4E,
            0x02,
            0x20, 0x06,
            0x24, 0x01,
            0x03,
            0xFA
        };

        AddUInt16(data, connectionSerialNumber);
        AddUInt16(data, 0x00FF);
        AddUInt32(data, 0xFFFFFFFF);

        int pathWords = 2 + (O_T_ConnectionType == Sres.Net.EEIP.ConnectionType.Null ? 0 : 1)
                         + (T_O_ConnectionType == Sres.Net.EEIP.ConnectionType.Null ? 0 : 1);
        data.Add((byte)pathWords);
        // Unlike ForwardOpen, a pad byte follows the word count here; pathWords does not count it.
        data.Add(0x00);
        data.Add(0x20);
        data.Add(AssemblyObjectClass);
        data.Add(0x24);
        data.Add(ConfigurationAssemblyInstanceID);
        if (O_T_ConnectionType != Sres.Net.EEIP.ConnectionType.Null)
        {
            data.Add(0x2C);
            data.Add(O_T_InstanceID);
        }
        if (T_O_ConnectionType != Sres.Net.EEIP.ConnectionType.Null)
        {
            data.Add(0x2C);
            data.Add(T_O_InstanceID);
        }

        return data.ToArray();
    }

    /// <summary>
    /// Wraps CIP data as a SendRRData body: interface handle, timeout, item count, an empty address
    /// item, then the unconnected data item. ForwardOpen's 50-byte request gives 8 + 4 + 4 + 50 +
    /// 20 = 86 bytes.
    /// </summary>
    private byte[] BuildRrDataBody(byte[] cipData, bool includeTargetToOriginatorSocketAddress = false)
    {
        var data = new List<byte>(36 + cipData.Length);
        AddUInt32(data, 0); // Interface handle, CIP always uses zero.
        AddUInt16(data, 0); // Timeout.
        // The count includes the optional socket-address item appended after the data.
        AddUInt16(data, includeTargetToOriginatorSocketAddress ? (ushort)3 : (ushort)2);
        AddUInt16(data, 0); // Null Address Item.
        AddUInt16(data, 0);
        AddUInt16(data, UnconnectedDataItem);
        AddUInt16(data, checked((ushort)cipData.Length));
        data.AddRange(cipData);

        if (includeTargetToOriginatorSocketAddress)
        {
            // A 16-byte socket address in network byte order: family, OriginatorUDPPort, a zero
            // address and eight zero bytes.
            AddUInt16(data, SocketAddressInfoTargetToOriginator);
            AddUInt16(data, 16);
            AddUInt16BigEndian(data, AddressFamilyInterNetwork);
            AddUInt16BigEndian(data, OriginatorUDPPort);
            AddUInt32BigEndian(data, 0);
            data.AddRange(new byte[8]);
        }

        return data.ToArray();
    }

    /// <summary>
    /// Writes a 24-byte header (command, body length, session; status, context and options zero)
    /// plus body. It then blocks for exactly one reply: its 24-byte header, then as many body bytes
    /// as the header's length field gives.
    /// </summary>
    private byte[] SendEncapsulation(ushort command, uint session, byte[] body)
    {
        if (stream is null)
            throw new InvalidOperationException("EtherNet/IP TCP session is not available.");

        var packet = new byte[24 + body.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(0, 2), command);
        // A body over 65535 bytes throws OverflowException before anything is written.
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2, 2), checked((ushort)body.Length));
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(4, 4), session);
        Buffer.BlockCopy(body, 0, packet, 24, body.Length);

        stream.Write(packet, 0, packet.Length);
        PublishFrame(FrameTransmitted, packet, "TCP 캡슐화");

        byte[] header = ReadExact(24);
        ushort length = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2, 2));
        var response = new byte[24 + length];
        Buffer.BlockCopy(header, 0, response, 0, 24);
        if (length > 0)
            Buffer.BlockCopy(ReadExact(length), 0, response, 24, length);
        PublishFrame(FrameReceived, response, "TCP 캡슐화");
        return response;
    }

    /// <summary>
    /// Loops because Read may return fewer bytes than asked; a zero read means the peer closed the
    /// connection.
    /// </summary>
    private byte[] ReadExact(int length)
    {
        if (stream is null)
            throw new InvalidOperationException("EtherNet/IP TCP session is not available.");

        var buffer = new byte[length];
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = stream.Read(buffer, offset, buffer.Length - offset);
            if (read <= 0)
                throw new IOException("EtherNet/IP target closed the TCP session.");
            offset += read;
        }

        return buffer;
    }

    private static void EnsureEncapsulationSuccess(byte[] response)
    {
        if (response.Length < 24)
            throw new InvalidDataException("EtherNet/IP encapsulation response is too short.");

        // The encapsulation status is at offset 8 and must be zero.
        uint status = BinaryPrimitives.ReadUInt32LittleEndian(response.AsSpan(8, 4));
        if (status != 0)
            throw new InvalidOperationException($"EtherNet/IP encapsulation status 0x{status:X8}.");

        // A SendRRData response may contain a CIP connection failure after the
        // encapsulation header succeeds. Preserve the error instead of treating
        // a failed ForwardOpen response as a valid 52-byte frame.
        if (response.Length >= 43 && response[40] == 0xD4 && response[42] != 0)
        {
            // Byte 40 is the CIP reply service (0xD4 is the request byte 0x54 with the reply bit
            // set) and byte 42 its general status. Byte 43 is the extended status size in words,
            // so the word at 44 is read only when that size is nonzero and the bytes exist.
            ushort extended = response[43] == 0 || response.Length < 46
                ? (ushort)0
                : BinaryPrimitives.ReadUInt16LittleEndian(response.AsSpan(44, 2));
            if (extended != 0)
                throw new InvalidOperationException($"Connection failure, General Status Code: {response[42]} Additional Status Code: {extended} unknown");
            throw new InvalidOperationException($"Connection failure, General Status Code: {response[42]}.");
        }
    }

    /// <summary>
    /// Walks the reply's items from offset 32, stepping by 4 plus each item's length, and stops at
    /// a truncated item. A socket-address item of at least 16 bytes sets TargetUDPPort and, for
    /// multicast input, multicastAddress; otherwise both keep their previous values.
    /// </summary>
    private void ReadTargetSocketAddress(byte[] response)
    {
        if (response.Length < 32)
            return;

        ushort itemCount = BinaryPrimitives.ReadUInt16LittleEndian(response.AsSpan(30, 2));
        int offset = 32;
        for (int i = 0; i < itemCount && offset + 4 <= response.Length; i++)
        {
            ushort itemType = BinaryPrimitives.ReadUInt16LittleEndian(response.AsSpan(offset, 2));
            ushort itemLength = BinaryPrimitives.ReadUInt16LittleEndian(response.AsSpan(offset + 2, 2));
            int data = offset + 4;
            if (data + itemLength > response.Length)
                break;
            if (itemType == SocketAddressInfoTargetToOriginator && itemLength >= 16)
            {
                TargetUDPPort = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(data + 2, 2));
                if (T_O_ConnectionType == Sres.Net.EEIP.ConnectionType.Multicast)
                {
                    byte[] address = response.AsSpan(data + 4, 4).ToArray();
                    // Only a first octet of 224..239, the IPv4 multicast range, is accepted;
                    // anything else yields null and no group is joined.
                    multicastAddress = address[0] >= 224 && address[0] <= 239 ? new IPAddress(address) : null;
                }
            }
            offset = data + itemLength;
        }
    }

    /// <summary>
    /// Replaces any running loops, binds the receiver to OriginatorUDPPort on all interfaces with
    /// address reuse, and joins the multicast group on the TCP interface when known. Both tasks
    /// start at once, so the first output packet goes out immediately.
    /// </summary>
    private void StartUdpLoops()
    {
        StopUdpLoops();

        udpReceiver = new UdpClient(AddressFamily.InterNetwork);
        udpReceiver.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udpReceiver.Client.Bind(new IPEndPoint(System.Net.IPAddress.Any, OriginatorUDPPort));
        if (T_O_ConnectionType == Sres.Net.EEIP.ConnectionType.Multicast && multicastAddress is not null)
        {
            if (localIPAddress is not null)
                udpReceiver.JoinMulticastGroup(multicastAddress, localIPAddress);
            else
                udpReceiver.JoinMulticastGroup(multicastAddress);
        }

        udpCts = new CancellationTokenSource();
        receiveTask = ReceiveUdpLoop(udpCts.Token);
        sendTask = SendUdpLoop(udpCts.Token);
    }

    private void StopUdpLoops()
    {
        // Closing the socket ends a pending ReceiveAsync; this returns without waiting for either
        // task to finish.
        udpCts?.Cancel();
        try { udpReceiver?.Close(); } catch { }
        udpReceiver?.Dispose();
        udpReceiver = null;
        udpCts = null;
        receiveTask = null;
        sendTask = null;
    }

    /// <summary>
    /// Uses its own UdpClient on an ephemeral port. The endpoint and period are fixed when the loop
    /// starts, and IPAddress must be a literal address because it is parsed, not resolved.
    /// </summary>
    private async Task SendUdpLoop(CancellationToken token)
    {
        using var sender = new UdpClient();
        var endpoint = new IPEndPoint(System.Net.IPAddress.Parse(IPAddress), TargetUDPPort);
        // 100_000 / 1000 gives 100 ms; any rate below 2000 gives the 1 ms floor.
        int delay = Math.Max(1, (int)(RequestedPacketRate_O_T / 1000));

        while (!token.IsCancellationRequested)
        {
            byte[] packet = BuildOutputPacket();
            await sender.SendAsync(packet, packet.Length, endpoint).ConfigureAwait(false);
            PublishFrame(FrameTransmitted, packet, "UDP Class 1 I/O");
            try { await Task.Delay(delay, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Every datagram is published before filtering. Only packets over 20 bytes whose ID at offset
    /// 6 equals the T→O ID are copied, with data starting at 20, or 24 when the header is 32-bit.
    /// </summary>
    private async Task ReceiveUdpLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested && udpReceiver is not null)
        {
            try
            {
                var result = await udpReceiver.ReceiveAsync(token).ConfigureAwait(false);
                var packet = result.Buffer;
                PublishFrame(FrameReceived, packet, "UDP Class 1 I/O");
                if (packet.Length <= 20 ||
                    BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(6, 4)) != connectionIdTargetToOriginator)
                {
                    continue;
                }

                int offset = GetHeaderOffset(T_O_RealTimeFormat) == 6 ? 4 : 0;
                int dataOffset = 20 + offset;
                if (packet.Length <= dataOffset)
                    continue;

                int copyLength = Math.Min(T_O_IOData.Length, packet.Length - dataOffset);
                lock (dataSync)
                {
                    // Clearing first means a shorter packet leaves zeros, not stale bytes, after
                    // its data.
                    Array.Clear(T_O_IOData, 0, T_O_IOData.Length);
                    Buffer.BlockCopy(packet, dataOffset, T_O_IOData, 0, copyLength);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException) when (token.IsCancellationRequested)
            {
                break;
            }
        }
    }

    /// <summary>
    /// With O_T_Length 256 and Header32Bit: offset 4, a 280-byte packet, item length 262, and the
    /// header word at 20 written as 1.
    /// </summary>
    private byte[] BuildOutputPacket()
    {
        int offset = GetHeaderOffset(O_T_RealTimeFormat) == 6 ? 4 : 0;
        int dataLength = O_T_Length;
        var packet = new byte[20 + offset + dataLength];

        // Class 1 UDP header: item count, item type/length, CCommonPacketFormat, O>T encapsulation sequence.
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(0, 2), 0x0002);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2, 2), ConnectedAddressItem);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(4, 2), 8);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(6, 4), connectionIdOriginatorToTarget);
        // packetSequence goes in the address item; outputSequence is the 2-byte count at the start
        // of the data item.
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(10, 4), ++packetSequence);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(14, 2), ConnectedDataItem);
        // The item length counts the 2-byte sequence count, the optional 4-byte header and the
        // data.
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(16, 2), checked((ushort)(dataLength + offset + 2)));
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(18, 2), ++outputSequence);
        if (offset == 4)
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(20, 4), 1);

        lock (dataSync)
            Buffer.BlockCopy(O_T_IOData, 0, packet, 20 + offset, dataLength);

        return packet;
    }

    /// <summary>
    /// Packs the size into bits 0–8, variable length into bit 9, priority into bits 10–11,
    /// connection type into bits 13–14 and redundant owner into bit 15. Size bits above 9 are
    /// masked off, not rejected.
    /// </summary>
    private static ushort EncodeNetworkConnectionParameters(ushort connectionSize, bool variableLength, Sres.Net.EEIP.Priority priority, Sres.Net.EEIP.ConnectionType connectionType, bool redundantOwner)
    {
        return checked((ushort)((connectionSize & 0x01FF) |
                               ((variableLength ? 1 : 0) << 9) |
                               (((int)priority & 0x03) << 10) |
                               (((int)connectionType & 0x03) << 13) |
                               ((redundantOwner ? 1 : 0) << 15)));
    }

    /// <summary>
    /// Bytes each format adds to the connection size. The 2-byte sequence count is always among
    /// them, so packet builders add only 4 more bytes, and only in the 6 case.
    /// </summary>
    private static int GetHeaderOffset(Sres.Net.EEIP.RealTimeFormat format)
    {
        return format switch
        {
            Sres.Net.EEIP.RealTimeFormat.Heartbeat => 0,
            Sres.Net.EEIP.RealTimeFormat.Header32Bit => 6,
            _ => 2
        };
    }

    /// <summary>
    /// Fills 4 bytes from the cryptographic generator and reads them little-endian.
    /// </summary>
    private static uint RandomUInt32()
    {
        Span<byte> buffer = stackalloc byte[4];
        RandomNumberGenerator.Fill(buffer);
        return BinaryPrimitives.ReadUInt32LittleEndian(buffer);
    }

    /// <summary>
    /// Handlers get their own copy, and their exceptions are swallowed so a failing subscriber
    /// cannot stop the UDP loops; empty frames are never raised.
    /// </summary>
    private static void PublishFrame(Action<byte[], string>? handler, byte[] data, string transport)
    {
        if (handler is null || data is null || data.Length == 0)
            return;

        try { handler(data.ToArray(), transport); }
        catch { }
    }

    /// <summary>
    /// Little-endian, matching the BinaryPrimitives reads and writes elsewhere.
    /// </summary>
    private static void AddUInt16(List<byte> data, ushort value)
    {
        data.Add((byte)value);
        data.Add((byte)(value >> 8));
    }

    private static void AddUInt32(List<byte> data, uint value)
    {
        data.Add((byte)value);
        data.Add((byte)(value >> 8));
        data.Add((byte)(value >> 16));
        data.Add((byte)(value >> 24));
    }

    /// <summary>
    /// Big-endian, used only for the socket-address item.
    /// </summary>
    private static void AddUInt16BigEndian(List<byte> data, ushort value)
    {
        data.Add((byte)(value >> 8));
        data.Add((byte)value);
    }

    private static void AddUInt32BigEndian(List<byte> data, uint value)
    {
        data.Add((byte)(value >> 24));
        data.Add((byte)(value >> 16));
        data.Add((byte)(value >> 8));
        data.Add((byte)value);
    }
}
