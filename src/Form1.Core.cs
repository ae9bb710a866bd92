/*
 * Shuts down every communication session when the window closes and applies a virtual-bus greeting
 * to the UI. The closing handler cancels the first close request, tears down the frame monitor,
 * Modbus, EtherNet/IP, socket and virtual-bus sessions, then closes the form again. The greeting
 * handler parses the robot name, model, labels and remote IO mappings from the JSON, sends the
 * ready reply, and only then copies the parsed data into shared fields and refreshes the label,
 * command, mapping and HMI grid views.
 */
using System.Drawing;
using System.Text.Json;

namespace Communications_tool;

public partial class Form1 : Form
{
    /// <summary>
    /// Runs twice. The first call sets the flag, cancels the close and tears everything down. The
    /// BeginInvoke(Close) at the end raises this handler again, which sees the flag, returns
    /// without cancelling, and lets the window close.
    /// </summary>
    private async void Form1_FormClosing(object? sender, FormClosingEventArgs e)
    {
        if (closeCleanupStarted)
        {
            return;
        }

        closeCleanupStarted = true;
        e.Cancel = true;
        // Disabling the form blocks user input while the awaited cleanup below runs with the close
        // cancelled.
        Enabled = false;

        // Each teardown step has its own empty catch, so one failing step does not stop the steps
        // after it.
        try
        {
            frameMonitorForm?.CloseForApplicationExit();
        }
        catch
        {
        }

        // The flag is cleared before the token is cancelled and the client closed.
        isModbusConnected = false;

        modbusCts?.Cancel();

        try
        {
            modbusFrameResource?.Dispose();
        }
        catch
        {
        }
        modbusFrameResource = null;

        try
        {
            modbusClient?.Close();
        }
        catch
        {
        }

        StopEipConnection("Form closing", false);
        StopSocketSession("Form closing", false);

        try
        {
            // Waits at most one second: if the virtual-bus stop takes longer, the one-second delay
            // wins and closing goes on.
            await Task.WhenAny(StopVirtualBusAsync(), Task.Delay(1000));
        }
        catch
        {
        }

        if (!IsDisposed && IsHandleCreated)
        {
            // Mono ignores a close request to a disabled form, so the form is enabled again just
            // before the second close.
            BeginInvoke(new Action(() => { Enabled = true; Close(); }));
        }
    }

    private async void HandleVirtualBusHello(JsonElement hello)
    {
        string robotName = hello.TryGetProperty("robotName", out var robotNameElement)
            ? robotNameElement.GetString() ?? ""
            : "";
        string modelName = hello.TryGetProperty("modelName", out var modelNameElement)
            ? modelNameElement.GetString() ?? ""
            : "";

        // Label names match case-insensitively, so "Start" and "START" share one entry and the
        // later one wins. Only string values that parse as virtual-bus addresses are kept.
        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (hello.TryGetProperty("labels", out var labelsElement) &&
            labelsElement.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in labelsElement.EnumerateObject())
            {
                if (property.Value.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                string address = property.Value.GetString() ?? "";
                if (TryParseVirtualBusAddress(address, out _, out _))
                {
                    labels[property.Name] = address;
                }
            }
        }

        var remoteMappings = new List<VirtualBusRemoteIoMapping>();
        if (hello.TryGetProperty("remoteIoMapping", out var mappingElement) &&
            mappingElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in mappingElement.EnumerateArray())
            {
                try
                {
                    // A missing ioType gives -1 and a missing length gives 0, and both are
                    // filtered out below. A field of the wrong JSON kind throws
                    // InvalidOperationException, and a fractional or out-of-range number
                    // FormatException; either skips only that entry.
                    int ioType = item.TryGetProperty("ioType", out var ioTypeElement) ? ioTypeElement.GetInt32() : -1;
                    int funcId = item.TryGetProperty("funcId", out var funcIdElement) ? funcIdElement.GetInt32() : -1;
                    int memAddr = item.TryGetProperty("memAddr", out var memAddrElement) ? memAddrElement.GetInt32() : -1;
                    int length = item.TryGetProperty("length", out var lengthElement) ? lengthElement.GetInt32() : 0;
                    string name = item.TryGetProperty("name", out var nameElement)
                        ? nameElement.GetString() ?? ""
                        : "";
                    string address = item.TryGetProperty("address", out var addressElement)
                        ? addressElement.GetString() ?? ""
                        : "";
                    string command = item.TryGetProperty("command", out var commandElement)
                        ? commandElement.GetString() ?? ""
                        : "";
                    // An explicit "mapped" is true only for a JSON true. Without it, the entry
                    // counts as mapped when its address parses.
                    bool mapped = item.TryGetProperty("mapped", out var mappedElement)
                        ? mappedElement.ValueKind == JsonValueKind.True
                        : TryParseVirtualBusAddress(address, out _, out _);

                    if (ioType is not (0 or 1) || length <= 0)
                    {
                        continue;
                    }

                    remoteMappings.Add(new VirtualBusRemoteIoMapping
                    {
                        IoType = ioType,
                        FuncId = funcId,
                        MemAddr = memAddr,
                        Length = length,
                        Name = name,
                        Address = address,
                        Command = command,
                        Mapped = mapped
                    });
                }
                catch (JsonException)
                {
                }
                catch (InvalidOperationException)
                {
                }
                catch (FormatException)
                {
                }
            }
        }

        // The client is captured so that after the await the code can tell whether it was replaced
        // or stopped meanwhile.
        var client = virtualBusClient;
        if (client == null)
        {
            return;
        }

        try
        {
            // ConfigureAwait(false) means the code after this await may not run on the UI thread.
            // The state checks are therefore repeated inside the callback.
            await client.SendReadyAsync(robotName, modelName, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log("Virtual Bus ready handshake failed: " + ex.Message);
            return;
        }

        if (!ReferenceEquals(client, virtualBusClient) ||
            !isVirtualBusOpen ||
            !client.IsRunning)
        {
            return;
        }

        RunSocketOnUi(() =>
        {
            if (!isVirtualBusOpen ||
                !ReferenceEquals(client, virtualBusClient) ||
                !client.IsRunning ||
                lblVirtualBusStatus == null)
            {
                return;
            }

            // The parsed data replaces the earlier session's data as a whole. The mapped input and
            // output values are cleared so values from a previous session are not kept.
            virtualBusRobotName = robotName;
            virtualBusModelName = modelName;
            virtualBusLabels = labels;
            virtualBusRemoteIoMappings.Clear();
            virtualBusRemoteIoMappings.AddRange(remoteMappings);
            virtualBusMappedInputValues.Clear();
            virtualBusMappedOutputValues.Clear();
            isVirtualBusConnected = true;

            // An empty robot name shows "OLP slave connected". A name such as "R1" shows "OLP:
            // R1".
            lblVirtualBusStatus.Text = string.IsNullOrWhiteSpace(robotName)
                ? "OLP slave connected"
                : "OLP: " + robotName;
            lblVirtualBusStatus.ForeColor = Color.Green;

            if (lblVirtualBusProject != null)
            {
                lblVirtualBusProject.Text = $"OLP: {robotName}  Model: {modelName}  Labels: {labels.Count}";
            }

            UpdateVirtualBusIoStatus("IO: connected; project labels received");
            RenderVirtualBusLabels();
            RenderVirtualBusRemoteCommands();
            RenderVirtualBusRemoteMapping();
            // Runs after the labels are stored, so grid resolution sees the new label set.
            ReResolveHmiGrids();
        });
    }
}
