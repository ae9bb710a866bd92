/*
 * Runs a master-side session with a virtual bus. StartAsync turns the WebSocket endpoint into an
 * HTTP URL to fetch a pairing token, opens the socket, starts a background receive loop, and sends
 * a hello carrying the token and the image layout from VirtualBusProtocol. Callers then push input
 * snapshots and a ready message through SendJsonAsync, which lets only one write through at a time
 * and reports each sent frame. The receive loop rebuilds text messages, reports each raw frame,
 * and passes hello, output snapshot and bus status messages to events, which may fire off the
 * caller's synchronization context. StopAsync tears down the socket, the cancellation source and
 * the receive task that these methods share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Communications_tool;

/// <summary>
/// Connects Test to DralaRa Virtual Bus as the master endpoint.
/// </summary>
internal sealed class VirtualBusClient : IAsyncDisposable
{
    /// <summary>
    /// All instances share this client, and it is used only for the token request; the three-second
    /// timeout bounds the pairing step before any socket is opened.
    /// </summary>
    private static readonly HttpClient TokenHttpClient = new() { Timeout = TimeSpan.FromSeconds(3) };

    private ClientWebSocket? socket;
    /// <summary>
    /// Lets only one send through at a time, since a ClientWebSocket accepts only one outstanding
    /// send; SendJsonAsync waits on it before every write.
    /// </summary>
    private readonly SemaphoreSlim sendGate = new(1, 1);
    private CancellationTokenSource? lifetime;
    private Task? receiveTask;
    /// <summary>
    /// Set to true only after the socket has connected, and cleared by StopAsync or by the receive
    /// loop when its own socket ends; the send methods return silently while it is false.
    /// </summary>
    public bool IsRunning { get; private set; }

    public event Action<string>? StatusChanged;
    public event Action<JsonElement>? HelloReceived;
    public event Action<ushort[], IReadOnlyDictionary<string, int>>? OutputSnapshotReceived;
    public event Action<byte[], string>? FrameTransmitted;
    public event Action<byte[], string>? FrameReceived;

    public async Task StartAsync(Uri endpoint, CancellationToken cancellationToken)
    {
        if (IsRunning)
        {
            throw new InvalidOperationException("Virtual Bus is already connected.");
        }

        ArgumentNullException.ThrowIfNull(endpoint);
        // The new socket and linked source stay in locals until the connect succeeds, so a failure
        // while fetching the token or connecting leaves the fields untouched.
        var currentSocket = new ClientWebSocket();
        // Linked to the caller's token, so cancellation by the caller or by StopAsync through
        // lifetime stops the token fetch, the connect, the receive loop and the hello send.
        var currentLifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            var pairingToken = await GetPairingTokenAsync(endpoint, currentLifetime.Token).ConfigureAwait(false);
            await currentSocket.ConnectAsync(endpoint, currentLifetime.Token).ConfigureAwait(false);
            // A socket and source left by a session whose peer closed are released before they
            // are replaced.
            socket?.Dispose();
            lifetime?.Dispose();
            socket = currentSocket;
            lifetime = currentLifetime;
            // Must be set before the hello is sent, because SendJsonAsync drops payloads while
            // IsRunning is false.
            IsRunning = true;
            StatusChanged?.Invoke("Virtual Bus master connected; waiting for OLP");
            // Not awaited: the loop runs for the life of the connection, and StopAsync waits for
            // it later.
            receiveTask = ReceiveLoopAsync(currentSocket, currentLifetime.Token);
            await SendJsonAsync(JsonSerializer.Serialize(new
            {
                type = "hello",
                token = pairingToken,
                role = "master",
                protocol = VirtualBusProtocol.ProtocolName,
                version = VirtualBusProtocol.Version,
                wordStart = VirtualBusProtocol.WordStart,
                wordCount = VirtualBusProtocol.WordCount,
                bitStart = VirtualBusProtocol.BitStart,
                bitCount = VirtualBusProtocol.BitCount
            }), currentLifetime.Token).ConfigureAwait(false);
        }
        catch
        {
            // Fields that already took this socket and source are cleared, so a later StopAsync
            // does not touch them. Cancelling first stops the receive loop if it was started; the
            // socket and source are then released, and the original exception is rethrown.
            if (ReferenceEquals(socket, currentSocket))
            {
                IsRunning = false;
                socket = null;
                lifetime = null;
            }
            currentLifetime.Cancel();
            currentSocket.Abort();
            currentSocket.Dispose();
            currentLifetime.Dispose();
            throw;
        }
    }

    private static async Task<string> GetPairingTokenAsync(Uri websocketEndpoint, CancellationToken cancellationToken)
    {
        // Any other scheme is rejected here, before any network traffic.
        if (!string.Equals(websocketEndpoint.Scheme, "ws", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(websocketEndpoint.Scheme, "wss", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Virtual Bus endpoint must use ws:// or wss://.", nameof(websocketEndpoint));
        }

        var httpScheme = websocketEndpoint.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase)
            ? Uri.UriSchemeHttps
            : Uri.UriSchemeHttp;
        var tokenUri = new UriBuilder(httpScheme, websocketEndpoint.Host, websocketEndpoint.Port, "/api/virtualbus-token").Uri;
        using var request = new HttpRequestMessage(HttpMethod.Get, tokenUri);
        var expectedOrigin = $"{tokenUri.Scheme}://{websocketEndpoint.Host}:{websocketEndpoint.Port}";
        request.Headers.TryAddWithoutValidation("Origin", expectedOrigin);
        request.Headers.TryAddWithoutValidation("Referer", expectedOrigin + "/");

        using var response = await TokenHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // The body is read even when the status is an error, so the exception can include the
        // server's text.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Virtual Bus pairing token request failed ({(int)response.StatusCode}): {body}");
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            // Only a string token of at least 32 characters is returned. A missing, non-string or
            // shorter token, or text that is not JSON, ends in the exception below.
            if (document.RootElement.TryGetProperty("token", out var tokenElement)
                && tokenElement.ValueKind == JsonValueKind.String
                && tokenElement.GetString() is { Length: >= 32 } token)
            {
                return token;
            }
        }
        catch (JsonException)
        {
        }

        throw new InvalidOperationException("Virtual Bus pairing token response was invalid.");
    }

    public async Task SendInputSnapshotAsync(
        ushort[] words,
        IReadOnlyDictionary<string, int>? mappedValues,
        CancellationToken cancellationToken = default)
    {
        if (!IsRunning) return;

        // Words are padded with zeros or cut to WordCount, and a null map is sent as an empty
        // object, so the receiver always gets the full layout.
        await SendJsonAsync(JsonSerializer.Serialize(new
        {
            type = "inputSnapshot",
            words = VirtualBusProtocol.NormalizeWords(words),
            mappedValues = mappedValues ?? new Dictionary<string, int>()
        }), cancellationToken).ConfigureAwait(false);
    }

    public Task SendInputSnapshotAsync(ushort[] words, CancellationToken cancellationToken = default) =>
        SendInputSnapshotAsync(words, null, cancellationToken);

    public async Task SendReadyAsync(
        string? robotName = null,
        string? modelName = null,
        CancellationToken cancellationToken = default)
    {
        if (!IsRunning) return;

        // Repeats the layout fields of the hello, and null names go out as empty strings.
        await SendJsonAsync(JsonSerializer.Serialize(new
        {
            type = "ready",
            role = "master",
            protocol = VirtualBusProtocol.ProtocolName,
            version = VirtualBusProtocol.Version,
            robotName = robotName ?? string.Empty,
            modelName = modelName ?? string.Empty,
            wordStart = VirtualBusProtocol.WordStart,
            wordCount = VirtualBusProtocol.WordCount,
            bitStart = VirtualBusProtocol.BitStart,
            bitCount = VirtualBusProtocol.BitCount
        }), cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        sendGate.Dispose();
    }

    /// <summary>
    /// Also runs when the client never started or has already stopped: the null checks skip each
    /// resource, and the disconnected status is still raised.
    /// </summary>
    public async Task StopAsync()
    {
        // Cleared first, so sends that race with the shutdown return early instead of using a
        // socket that is about to be disposed.
        IsRunning = false;
        lifetime?.Cancel();
        try { socket?.Abort(); } catch { }
        if (receiveTask is not null)
        {
            // Waits at most 500 ms for the loop to finish, and ignores a timeout or a fault from
            // the loop so that disposal always goes ahead.
            try { await receiveTask.WaitAsync(TimeSpan.FromMilliseconds(500)).ConfigureAwait(false); }
            catch { }
        }
        receiveTask = null;
        socket?.Dispose();
        socket = null;
        lifetime?.Dispose();
        lifetime = null;
        StatusChanged?.Invoke("Virtual Bus disconnected");
    }

    /// <summary>
    /// Payloads are dropped without error when the client is stopped or the socket is not Open. The
    /// frame is reported only after SendAsync completes, and the gate is released even if the send
    /// throws.
    /// </summary>
    private async Task SendJsonAsync(string payload, CancellationToken cancellationToken)
    {
        var currentSocket = socket;
        if (!IsRunning || currentSocket is null || currentSocket.State is not WebSocketState.Open) return;
        await sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var payloadBytes = Encoding.UTF8.GetBytes(payload);
            await currentSocket.SendAsync(new ArraySegment<byte>(payloadBytes), WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
            PublishFrame(FrameTransmitted, payloadBytes, "WebSocket JSON");
        }
        finally
        {
            sendGate.Release();
        }
    }

    /// <summary>
    /// Each pass rebuilds one text message from 64 KiB reads in a MemoryStream, publishes the raw
    /// bytes, and then parses them; a Close frame ends the loop normally.
    /// </summary>
    private async Task ReceiveLoopAsync(ClientWebSocket currentSocket, CancellationToken cancellationToken)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (!cancellationToken.IsCancellationRequested && currentSocket.State is WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await currentSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    if (result.MessageType != WebSocketMessageType.Text)
                        throw new InvalidDataException("Virtual Bus received a non-text message.");
                    message.Write(buffer, 0, result.Count);
                    // A rebuilt message may reach at most 16 MiB; the exception ends the loop and
                    // is reported through StatusChanged.
                    if (message.Length > 16 * 1024 * 1024)
                        throw new InvalidDataException("Virtual Bus message is too large.");
                } while (!result.EndOfMessage);

                var receivedBytes = message.ToArray();
                PublishFrame(FrameReceived, receivedBytes, "WebSocket JSON");
                HandleMessage(Encoding.UTF8.GetString(receivedBytes));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (WebSocketException ex)
        {
            StatusChanged?.Invoke("Virtual Bus connection error: " + ex.Message);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ObjectDisposedException)
        {
            StatusChanged?.Invoke("Virtual Bus connection error: " + ex.Message);
        }
        finally
        {
            // Only the loop for the socket currently held may clear IsRunning, so a loop still
            // finishing from an earlier connection cannot mark a newer one as stopped.
            if (ReferenceEquals(socket, currentSocket))
            {
                IsRunning = false;
                StatusChanged?.Invoke("Virtual Bus OLP disconnected");
            }
        }
    }

    private static void PublishFrame(Action<byte[], string>? handler, byte[]? data, string transport)
    {
        if (handler is null || data is null || data.Length == 0) return;
        // Each subscriber gets its own copy of the bytes, and an exception from a handler is
        // swallowed so it cannot break the send or the receive loop.
        try { handler(data.ToArray(), transport); }
        catch { }
    }

    /// <summary>
    /// Messages with no type or an unknown type are ignored, and so is text that is not valid JSON.
    /// </summary>
    private void HandleMessage(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (!root.TryGetProperty("type", out var typeElement)) return;
            switch (typeElement.GetString())
            {
                case "hello":
                    // Cloned because the element would otherwise become invalid when the document
                    // is disposed at the end of this method.
                    HelloReceived?.Invoke(root.Clone());
                    break;
                // TryReadWordSnapshot parses the text a second time; if it returns false, no case
                // matches and the message is dropped.
                case "outputSnapshot" when VirtualBusProtocol.TryReadWordSnapshot(json, out var words, out var mappedValues):
                    OutputSnapshotReceived?.Invoke(words, mappedValues);
                    break;
                case "busStatus":
                    // Only an explicit connected value of false raises a status; true or a missing
                    // field changes nothing.
                    if (root.TryGetProperty("connected", out var connected) && connected.ValueKind == JsonValueKind.False)
                        StatusChanged?.Invoke("Virtual Bus waiting for OLP");
                    break;
            }
        }
        catch (JsonException)
        {
        }
    }
}
