/*
 * DeviceStandIn: a stand-in for the devices the tester's tabs talk to and this machine lacks, so
 * that every tab can run here. It plays the robot controller (Modbus TCP slave, EtherNet/IP adapter
 * with Class 1 I/O, MC protocol 3E binary client of the PC's MC server), the virtual bus broker with
 * its OLP peer, and an echo peer for the TCP/IP Socket tab. It is not a rebuild of any of them: it
 * plays only the exchange the tester makes, and every answer is
 * computed from what the PC sent.
 *
 * Usage: mono DeviceStandIn.exe MODE [options] [MODE [options] ...]; `all` runs every mode with
 * its defaults. Options belong to the mode before them:
 *   modbus     [--port 502]                       Modbus TCP slave on 127.0.0.1, unit 1
 *   eip        [--port 44818] [--udp-port 2223]   EtherNet/IP adapter (UDP I/O on --udp-port)
 *   mc         [--host H] [--port 5000]           robot dialing the PC's MC server; H defaults to
 *                                                 the first IPv4 address of this machine's name,
 *                                                 the MC tab's first PC IP
 *   virtualbus [--port 8765]                      virtual bus broker and OLP (HTTP token, WebSocket)
 *   echo       [--port 9000]                      TCP echo peer
 * Each mode prints "ready <mode> <endpoint>" once it listens (mc once it starts dialing), then
 * the program prints "DeviceStandIn ready". Each mode runs on its own threads until the process is
 * killed or stopped with Ctrl+C.
 */
using System.Net;
using System.Net.Sockets;

namespace DeviceStandIn;

internal static class Program
{
    private static readonly Dictionary<string, Action<Dictionary<string, string>>> Modes = new()
    {
        ["modbus"] = o => ModbusSlave.Start(Number(o, "port", 502)),
        ["eip"] = o => EipAdapter.Start(Number(o, "port", 44818), Number(o, "udp-port", 2223)),
        ["mc"] = o => McRobot.Start(o.TryGetValue("host", out var host) ? host : FirstHostAddress(), Number(o, "port", 5000)),
        ["virtualbus"] = o => VirtualBusBroker.Start(Number(o, "port", 8765)),
        ["echo"] = o => Serve(Listen("echo", Number(o, "port", 9000)), (_, stream) =>
        {
            // Every chunk goes straight back, as the TCP/IP Socket tab's peer.
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                stream.Write(buffer, 0, read);
        }),
    };

    private static int Main(string[] args)
    {
        var runs = new List<(string Mode, Dictionary<string, string> Options)>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith("--", StringComparison.Ordinal) && runs.Count > 0 && i + 1 < args.Length)
                runs[runs.Count - 1].Options[args[i].Substring(2)] = args[++i];
            else if (args[i] == "all")
                runs.AddRange(Modes.Keys.Select(mode => (mode, new Dictionary<string, string>())));
            else if (Modes.ContainsKey(args[i]))
                runs.Add((args[i], new Dictionary<string, string>()));
            else
                return Fail($"unexpected argument '{args[i]}'");
        }
        if (runs.Count == 0)
            return Fail("no mode given");

        try
        {
            // Each mode binds here, so a port in use stops the program before "ready".
            foreach (var (mode, options) in runs)
                Modes[mode](options);
        }
        catch (Exception ex) when (ex is SocketException or FormatException)
        {
            return Fail(ex.Message);
        }

        Console.WriteLine("DeviceStandIn ready");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    private static int Fail(string message)
    {
        Console.Error.WriteLine("DeviceStandIn: " + message);
        Console.Error.WriteLine("usage: DeviceStandIn.exe (modbus|eip|mc|virtualbus|echo|all) [--port N] [--host H] [--udp-port N] ...");
        return 1;
    }

    private static int Number(Dictionary<string, string> options, string name, int fallback) =>
        options.TryGetValue(name, out var text) ? int.Parse(text) : fallback;

    /// <summary>The address the MC tab listens on by default: the first IPv4 address of this machine's name.</summary>
    private static string FirstHostAddress() =>
        Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "127.0.0.1";

    /// <summary>Runs work on a background thread; an error ends only that thread, with a line on stderr.</summary>
    internal static void Spawn(Action work) => new Thread(() =>
    {
        try { work(); }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception ex) { Console.Error.WriteLine("DeviceStandIn: " + ex); }
    }) { IsBackground = true }.Start();

    internal static TcpListener Listen(string mode, int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        // Lets a restarted stand-in bind again while the last run's connections are in TIME_WAIT.
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        Console.WriteLine($"ready {mode} 127.0.0.1:{port}");
        return listener;
    }

    /// <summary>Accepts connections for ever, each served on its own thread and closed afterwards.</summary>
    internal static void Serve(TcpListener listener, Action<TcpClient, NetworkStream> session) => Spawn(() =>
    {
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            Spawn(() =>
            {
                using (client)
                    session(client, client.GetStream());
            });
        }
    });

    /// <summary>Reads exactly count bytes; null when the peer closes first.</summary>
    internal static byte[]? ReadExact(Stream stream, int count)
    {
        var buffer = new byte[count];
        for (int read = 0, n; read < count; read += n)
            if ((n = stream.Read(buffer, read, count - read)) <= 0)
                return null;
        return buffer;
    }
}
