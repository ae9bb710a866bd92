/*
 * The program's own link clients complete their exchange against the device stand-in, set up as
 * Form1 sets them up: Modbus through ModbusTcpCaptureResource over the NModbus replacement,
 * EtherNet/IP through RobotEipClient, and the virtual bus through VirtualBusClient.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using NModbus;
using Sres.Net.EEIP;

namespace Communications_tool.Tests;

public class StandInLinkTests
{
    [Fact]
    public async Task ModbusWritesComeBackInTheReadsAndEveryFrameIsCaptured()
    {
        using var standIn = StandIn.Start("modbus");
        var sent = new List<byte[]>();
        var received = new List<byte[]>();
        using var tcp = new TcpClient();
        tcp.Connect("127.0.0.1", 502);
        // ReadTimeout bounds each reply wait to 3000 ms. Every request frame goes to sent and
        // every reply frame goes to received.
        var resource = new ModbusTcpCaptureResource(new NModbus.IO.TcpClientAdapter(tcp), sent.Add, received.Add) { ReadTimeout = 3000 };
        IModbusMaster master = new ModbusFactory().CreateIpMaster(resource);

        // 208 coils are written at 4096 and read back as inputs from 0. 115 registers are written
        // at 34800 and read back as input registers from 2048. The largest register value, 114 *
        // 509 + 7 = 58033, fits in a ushort.
        bool[] coils = Enumerable.Range(0, 208).Select(i => i % 3 == 0).ToArray();
        ushort[] registers = Enumerable.Range(0, 115).Select(i => (ushort)(i * 509 + 7)).ToArray();
        await master.WriteMultipleCoilsAsync(1, 4096, coils);
        await master.WriteMultipleRegistersAsync(1, 34800, registers);
        Assert.Equal(coils, await master.ReadInputsAsync(1, 0, 208));
        Assert.Equal(registers, await master.ReadInputRegistersAsync(1, 2048, 115));

        // One captured frame per request and per reply, whole (links.md 3.1 gives their sizes).
        Assert.Equal(new[] { (0x0F, 39), (0x10, 243), (0x02, 12), (0x04, 12) }, sent.Select(f => ((int)f[7], f.Length)));
        // Byte 7 follows the 7-byte MBAP header and holds the function code. The coil write is 7 +
        // 6 + 26 = 39 bytes, since 208 bits make 26 bytes, and the coil read reply is 7 + 2 + 26 =
        // 35 bytes. For registers, 230 data bytes give 243 and 239.
        Assert.Equal(new[] { (0x0F, 12), (0x10, 12), (0x02, 35), (0x04, 239) }, received.Select(f => ((int)f[7], f.Length)));
    }

    [Fact]
    public async Task ModbusReadOutsideTheServedAreaThrowsTheExceptionReply()
    {
        using var standIn = StandIn.Start("modbus");
        using var tcp = new TcpClient();
        tcp.Connect("127.0.0.1", 502);
        var resource = new ModbusTcpCaptureResource(new NModbus.IO.TcpClientAdapter(tcp), _ => { }, _ => { }) { ReadTimeout = 3000 };
        IModbusMaster master = new ModbusFactory().CreateIpMaster(resource);

        // Modbus exception code 2 is Illegal Data Address, returned because input register 0 lies
        // outside the served area.
        var error = await Assert.ThrowsAsync<SlaveException>(() => master.ReadInputRegistersAsync(1, 0, 115));
        Assert.Equal(2, error.SlaveExceptionCode);
    }

    [Fact]
    public async Task EipClass1ConnectionCarriesTheOutputsBackInTheInputs()
    {
        using var standIn = StandIn.Start("eip");
        // The program probes the port with a plain connect before it registers.
        using (var probe = new TcpClient()) probe.Connect("127.0.0.1", 44818);

        var client = new RobotEipClient
        {
            IPAddress = "127.0.0.1",
            AssemblyObjectClass = 4,
            ConfigurationAssemblyInstanceID = 1,
            O_T_InstanceID = 100,
            T_O_InstanceID = 101,
            O_T_Length = 256,
            T_O_Length = 256,
            O_T_ConnectionType = ConnectionType.Point_to_Point,
            T_O_ConnectionType = ConnectionType.Multicast,
            O_T_RealTimeFormat = RealTimeFormat.Header32Bit,
            T_O_RealTimeFormat = RealTimeFormat.Modeless,
            O_T_Priority = Priority.Scheduled,
            T_O_Priority = Priority.Scheduled,
            RequestedPacketRate_O_T = 100_000,
            RequestedPacketRate_T_O = 100_000,
        };
        try
        {
            // A non-zero session handle shows that RegisterSession succeeded.
            Assert.NotEqual(0u, client.RegisterSession("127.0.0.1"));
            client.ForwardOpen();
            // The byte cast wraps each value, giving a varied 256-byte pattern.
            byte[] outputs = Enumerable.Range(0, 256).Select(i => (byte)(i * 7 + 1)).ToArray();
            Buffer.BlockCopy(outputs, 0, client.O_T_IOData, 0, outputs.Length);

            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Inputs arrive over the class 1 connection some time after the outputs are set, so
            // the snapshot is polled for up to 5 s.
            while (!client.GetInputSnapshot(256).SequenceEqual(outputs) && clock.ElapsedMilliseconds < 5000)
                await Task.Delay(50);
            Assert.Equal(outputs, client.GetInputSnapshot(256));

            // UnRegisterSession returns only once the adapter closes the connection.
            Task close = Task.Run(() => { client.ForwardClose(); client.UnRegisterSession(); });
            Assert.Same(close, await Task.WhenAny(close, Task.Delay(5000)));
        }
        finally
        {
            // Dispose is bounded to 5 s so that a teardown which hangs cannot stall the test.
            await Task.WhenAny(Task.Run(client.Dispose), Task.Delay(5000));
        }
    }

    [Fact]
    public async Task EipTeardownEndsWhenTheTargetNeverReplies()
    {
        using var asked = new ManualResetEventSlim();
        // answer starts set, so the target replies to RegisterSession at once.
        using var answer = new ManualResetEventSlim(true);
        // With zero probes, the first connection is the session.
        var target = SilentEipTarget(0, asked, answer);
        var client = new RobotEipClient { IPAddress = "127.0.0.1" };
        // The target echoes the request with session byte 1, which gives handle 1.
        Assert.Equal(1u, client.RegisterSession("127.0.0.1"));
        Task close = Task.Run(client.Dispose);
        Assert.Same(close, await Task.WhenAny(close, Task.Delay(8000)));
        // 0x66 is the EtherNet/IP UnRegisterSession command. Dispose sends it and finishes within
        // 8 s even though the target never replies.
        Assert.Equal(0x66, await target);
    }

    /// <summary>
    /// An EtherNet/IP target on loopback that lets the first bare connects go, answers
    /// RegisterSession with session 1 once answer is set, then reads on without replying until the
    /// client closes. The result is the command code of the first request after registering.
    /// </summary>
    internal static Task<int> SilentEipTarget(int probes, ManualResetEventSlim asked, ManualResetEventSlim answer)
    {
        var listener = new TcpListener(IPAddress.Loopback, 44818);
        // ReuseAddress lets port 44818 be bound again right after an earlier test closed its
        // listener.
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        return Task.Run(() =>
        {
            try
            {
                for (int i = 0; i < probes; i++) listener.AcceptTcpClient().Dispose();
                using var session = listener.AcceptTcpClient();
                var stream = session.GetStream();
                stream.ReadTimeout = 10000;
                // 28 bytes hold a RegisterSession request: a 24-byte encapsulation header and 4
                // bytes of data.
                var frame = new byte[28];
                for (int got = 0; got < frame.Length;) got += stream.Read(frame, got, frame.Length - got);
                asked.Set();
                answer.Wait(10000);
                // Byte 4 is the low byte of the little-endian session handle, so the reply carries
                // session 1.
                frame[4] = 1;
                stream.Write(frame, 0, frame.Length);
                // The command is the first two bytes, read little-endian. The value is -1 if the
                // client closed first.
                int command = stream.Read(frame, 0, frame.Length) > 0 ? BitConverter.ToUInt16(frame, 0) : -1;
                // The loop drains reads until the client closes, and never replies.
                while (stream.Read(frame, 0, frame.Length) > 0) { }
                return command;
            }
            finally { listener.Stop(); }
        });
    }

    [Fact]
    public async Task VirtualBusGetsTheOlpHelloAndItsInputWordsBackAsOutputs()
    {
        using var standIn = StandIn.Start("virtualbus");
        var client = new VirtualBusClient();
        var hello = new TaskCompletionSource<JsonElement>();
        var echoed = new TaskCompletionSource<IReadOnlyDictionary<string, int>>();
        ushort[] inputs = Enumerable.Range(0, 128).Select(i => (ushort)(i * 3 + 1)).ToArray();
        client.HelloReceived += element => hello.TrySetResult(element);
        client.OutputSnapshotReceived += (words, mapped) =>
        {
            // Only the snapshot that matches the inputs completes the task, so earlier snapshots
            // are ignored.
            if (words.SequenceEqual(inputs)) echoed.TrySetResult(mapped);
        };
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            await client.StartAsync(new Uri("ws://127.0.0.1:8765/"), cts.Token);
            Assert.Same(hello.Task, await Task.WhenAny(hello.Task, Task.Delay(5000)));
            JsonElement olp = await hello.Task;
            Assert.Equal("slave", olp.GetProperty("role").GetString());
            Assert.Equal(new[] { "start", "stop", "reset", "clearAlarm" },
                olp.GetProperty("remoteIoMapping").EnumerateArray().Select(m => m.GetProperty("command").GetString()));

            // The Ready message echoes the robot and model names taken from the hello.
            await client.SendReadyAsync(olp.GetProperty("robotName").GetString(), olp.GetProperty("modelName").GetString(), cts.Token);
            await client.SendInputSnapshotAsync(inputs, new Dictionary<string, int> { ["InW[168]"] = 42 }, cts.Token);
            Assert.Same(echoed.Task, await Task.WhenAny(echoed.Task, Task.Delay(5000)));
            // The mapped value sent as InW[168] comes back under OutW[168].
            Assert.Equal(42, (await echoed.Task)["OutW[168]"]);
        }
        finally
        {
            await client.DisposeAsync();
        }
    }

    [Fact]
    public void VirtualBusSnapshotSkipsWordsAndValuesThatAreNotNumbers()
    {
        Assert.True(VirtualBusProtocol.TryReadWordSnapshot(
            "{\"type\":\"outputSnapshot\",\"words\":[1,\"x\",true,null,2],\"mappedValues\":{\"OutW[168]\":\"x\",\"Out[512]\":null,\"OutW[169]\":3}}",
            out ushort[] words, out var mapped));
        // Non-numeric words are skipped, so 1 and 2 come first and the next word is 0.
        Assert.Equal(new ushort[] { 1, 2, 0 }, words.Take(3));
        // Only OutW[169] has a numeric value, so it is the only mapped key kept.
        Assert.Equal(new[] { "OutW[169]" }, mapped.Keys);
    }
}
