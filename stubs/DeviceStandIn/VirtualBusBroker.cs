/*
 * The virtual bus side of the device stand-in (see Program.cs): the local broker and its OLP peer
 * on one port. `GET /api/virtualbus-token` hands out a pairing token; any other request that asks
 * for a WebSocket upgrade (RFC 6455, written here over the raw stream) becomes a session that takes
 * the master's hello and ready, answers with an OLP hello and a bus status, and then sends output
 * snapshots that loop the master's last input snapshot back.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DeviceStandIn;

internal static class VirtualBusBroker
{
    private static readonly HashSet<string> IssuedTokens = [];

    public static void Start(int port) => Program.Serve(Program.Listen("virtualbus", port), (_, stream) =>
    {
        if (ReadRequestHead(stream) is not { } head)
            return;
        string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        string[] requestLine = lines[0].Split(' ');
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in lines.Skip(1).Where(l => l.IndexOf(':') > 0))
            headers[line.Substring(0, line.IndexOf(':')).Trim()] = line.Substring(line.IndexOf(':') + 1).Trim();

        if (headers.TryGetValue("Sec-WebSocket-Key", out var key))
        {
            using var sha1 = SHA1.Create();
            string accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            Write(stream, $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
            new OlpSession(stream).Run();
        }
        else if (requestLine.Length > 1 && requestLine[0] == "GET" && requestLine[1].Split('?')[0] == "/api/virtualbus-token")
        {
            string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            lock (IssuedTokens)
                IssuedTokens.Add(token);
            string body = JsonSerializer.Serialize(new { token });
            Write(stream, $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\nConnection: close\r\n\r\n{body}");
        }
        else
            Write(stream, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
    });

    private static string? ReadRequestHead(NetworkStream stream)
    {
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            int b = stream.ReadByte();
            if (b < 0 || head.Length > 16 * 1024)
                return null;
            head.Append((char)b);
        }
        return head.ToString();
    }

    private static void Write(NetworkStream stream, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>One master's WebSocket session, with the OLP's side of it.</summary>
    private sealed class OlpSession(NetworkStream stream)
    {
        private readonly object sendSync = new();
        private int[] lastWords = [];
        private Dictionary<string, int> lastMappedValues = [];
        private volatile bool closed;
        private bool outputsStarted;

        public void Run()
        {
            try
            {
                while (!closed && ReadMessage() is { } message)
                    Handle(message);
            }
            finally
            {
                closed = true;
            }
        }

        private void Handle(string message)
        {
            try
            {
                using var document = JsonDocument.Parse(message);
                JsonElement root = document.RootElement;
                string type = root.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()! : "";
                if (type == "hello")
                {
                    // The master must bring a token this broker handed out.
                    bool known;
                    lock (IssuedTokens)
                        known = root.TryGetProperty("token", out var token) && token.ValueKind == JsonValueKind.String && IssuedTokens.Contains(token.GetString()!);
                    if (!known)
                    {
                        Send(0x8, [0x03, 0xF0]); // close 1008, policy violation
                        closed = true;
                        return;
                    }
                    SendJson(OlpHello(Int(root, "wordStart", 32), Int(root, "wordCount", 128), Int(root, "bitStart", 512)));
                    SendJson(new { type = "busStatus", connected = true });
                }
                else if (type == "ready" && !outputsStarted)
                {
                    outputsStarted = true;
                    Program.Spawn(SendOutputs);
                }
                else if (type == "inputSnapshot")
                {
                    int[] words = root.TryGetProperty("words", out var w) && w.ValueKind == JsonValueKind.Array
                        ? w.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Number).Select(e => e.TryGetInt32(out int v) ? v : 0).ToArray()
                        : [];
                    // In[n] and InW[n] written by the master come back as Out[n] and OutW[n].
                    var mapped = new Dictionary<string, int>();
                    if (root.TryGetProperty("mappedValues", out var m) && m.ValueKind == JsonValueKind.Object)
                        foreach (var property in m.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.Number && p.Name.StartsWith("In", StringComparison.OrdinalIgnoreCase)))
                            mapped["Out" + property.Name.Substring(2)] = property.Value.TryGetInt32(out int v) ? v : 0;
                    lock (sendSync)
                        (lastWords, lastMappedValues) = (words, mapped);
                }
            }
            catch (JsonException)
            {
            }
        }

        /// <summary>
        /// Labels and remote commands on the master's own layout: the four commands on the first
        /// input bits, outputs on the same bits and words (they follow the inputs by loop-back), and
        /// one word past the image, which travels in mappedValues.
        /// </summary>
        private static object OlpHello(int wordStart, int wordCount, int bitStart)
        {
            string[] commands = ["start", "stop", "reset", "clearAlarm"];
            string[] names = ["Start", "Stop", "Reset", "ClearAlarm"];
            var labels = new Dictionary<string, string>();
            for (int i = 0; i < names.Length; i++)
                labels[names[i]] = $"In[{bitStart + i}]";
            labels["Running"] = $"Out[{bitStart}]";
            labels["Alarm"] = $"Out[{bitStart + 1}]";
            labels["Speed"] = $"InW[{wordStart}]";
            labels["SpeedFeedback"] = $"OutW[{wordStart}]";
            labels["Override"] = $"InW[{wordStart + wordCount + 8}]";
            labels["OverrideFeedback"] = $"OutW[{wordStart + wordCount + 8}]";
            return new
            {
                type = "hello",
                role = "slave",
                protocol = "dralara-virtual-bus",
                version = 1,
                robotName = "StandIn Robot",
                modelName = "DeviceStandIn",
                labels,
                remoteIoMapping = commands.Select((command, i) => new
                {
                    ioType = 0,
                    funcId = i + 1,
                    memAddr = i,
                    length = 1,
                    name = names[i],
                    address = $"In[{bitStart + i}]",
                    command,
                    mapped = true
                }).ToArray()
            };
        }

        private void SendOutputs()
        {
            while (!closed)
            {
                object snapshot;
                lock (sendSync)
                    snapshot = new { type = "outputSnapshot", words = lastWords, mappedValues = lastMappedValues };
                SendJson(snapshot);
                Thread.Sleep(100);
            }
        }

        private static int Int(JsonElement root, string name, int fallback) =>
            root.TryGetProperty(name, out var e) && e.TryGetInt32(out int v) ? v : fallback;

        private void SendJson(object message) => Send(0x1, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message)));

        /// <summary>One unmasked, final server frame.</summary>
        private void Send(int opcode, byte[] payload)
        {
            byte[] length = payload.Length < 126 ? [(byte)payload.Length]
                : payload.Length <= ushort.MaxValue ? [126, (byte)(payload.Length >> 8), (byte)payload.Length]
                : [127, 0, 0, 0, 0, (byte)(payload.Length >> 24), (byte)(payload.Length >> 16), (byte)(payload.Length >> 8), (byte)payload.Length];
            byte[] frame = [(byte)(0x80 | opcode), .. length, .. payload];
            lock (sendSync)
                stream.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// Reads frames until a whole text message has arrived, answering pings on the way; null
        /// when the master closes (its close frame is answered) or the connection drops.
        /// </summary>
        private string? ReadMessage()
        {
            var message = new MemoryStream();
            while (Program.ReadExact(stream, 2) is { } head)
            {
                long length = head[1] & 0x7F;
                byte[]? extended = length == 126 ? Program.ReadExact(stream, 2) : length == 127 ? Program.ReadExact(stream, 8) : [];
                if (extended is null)
                    return null;
                if (extended.Length > 0)
                    length = extended.Aggregate(0L, (sum, b) => (sum << 8) | b);
                byte[]? mask = (head[1] & 0x80) != 0 ? Program.ReadExact(stream, 4) : [0, 0, 0, 0];
                byte[]? payload = mask is null ? null : Program.ReadExact(stream, (int)length);
                if (payload is null)
                    return null;
                for (int i = 0; i < payload.Length; i++)
                    payload[i] ^= mask![i % 4];

                switch (head[0] & 0x0F)
                {
                    case 0x8:
                        Send(0x8, payload.Take(2).ToArray());
                        return null;
                    case 0x9:
                        Send(0xA, payload);
                        break;
                    case 0xA:
                        break;
                    default:
                        message.Write(payload, 0, payload.Length);
                        if ((head[0] & 0x80) != 0)
                            return Encoding.UTF8.GetString(message.ToArray());
                        break;
                }
            }
            return null;
        }
    }
}
