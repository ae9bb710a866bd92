/*
 * Each link tab of the main window used as a user uses it, against the device stand-in: type into
 * the tab's boxes and cells, click its buttons, and pump messages until the result shows. The
 * addresses typed are 127.0.0.1.
 */
using System.Reflection;

namespace Communications_tool.Tests;

/// <summary>
/// Drives each link tab of Form1 through its own controls: a test looks up named controls, types
/// into boxes and grid cells, clicks buttons, and asserts that a label or grid reaches the awaited
/// value. Every test runs its body inside WithForm, which shows a new Form1 and closes it in a
/// finally block, so the window closes even when an assertion throws. The grid helpers all work on
/// the last column of a row. TypeIntoCell writes that cell through an edit, and Value reads it
/// back. SwitchRow and ClickCell reach a row's right-click menu and its content-click handling.
/// MonitorShows checks the frame monitor window, and ClosingMessageBox catches and closes modal
/// message boxes.
/// </summary>
public class LinkTabTests
{
    [Fact]
    public void ModbusWritesComeBackInTheReads()
    {
        // StandIn.Start is declared outside WithForm, so it is disposed only after WithForm has
        // returned and the window is closed.
        using var standIn = StandIn.Start("modbus");
        WithForm(form =>
        {
            var ip = Ui.Field<TextBox>(form, "txtModbusIp");
            var connect = Ui.Field<Button>(form, "btnModbusConnect");
            var status = Ui.Field<Label>(form, "lblModbusStatus");
            ip.Text = "127.0.0.1";
            connect.PerformClick();
            // The wait needs both the label and the button caption to change, so a status set
            // before the toggle cannot pass it early; status.Text is the failure message.
            Assert.True(Ui.PumpUntil(() => status.Text == "Connected" && connect.Text == "Disconnect"), status.Text);

            var writeCoils = Ui.Field<DataGridView>(form, "dgvMbWriteCoil");
            var writeRegs = Ui.Field<DataGridView>(form, "dgvMbWriteReg");
            var readCoils = Ui.Field<DataGridView>(form, "dgvMbReadCoil");
            var readRegs = Ui.Field<DataGridView>(form, "dgvMbReadReg");
            // Coil row 3 set to 1 must reappear in coil read row 3, as the combined wait below
            // checks.
            Assert.True(TypeIntoCell(writeCoils, 3, "1"));
            Assert.True(TypeIntoCell(writeRegs, 0, "1234"));
            // The write and read grids are switched at the same rows, and before any typing, so
            // 70000 is taken as one Int32 over rows 2 and 3 instead of a 16-bit value, which the
            // next test shows is refused above 65535.
            SwitchRow(writeRegs, 2, "Mode: Int32 (32-bit)");
            SwitchRow(readRegs, 2, "Mode: Int32 (32-bit)");
            SwitchRow(writeRegs, 6, "Mode: Float (32-bit)");
            SwitchRow(readRegs, 6, "Mode: Float (32-bit)");
            Assert.True(TypeIntoCell(writeRegs, 2, "70000"));
            Assert.True(TypeIntoCell(writeRegs, 6, "1.5"));
            // Read row 3 shows "---" because, after the Int32 switch, it holds the high word of
            // the row 2 pair; the float row is shown with three decimals, so 1.5 reads back as
            // 1.500.
            Assert.True(Ui.PumpUntil(() => Value(readCoils, 3) == "1" && Value(readRegs, 0) == "1234"
                && Value(readRegs, 2) == "70000" && Value(readRegs, 3) == "---" && Value(readRegs, 6) == "1.500"),
                $"{Value(readCoils, 3)} {Value(readRegs, 0)} {Value(readRegs, 2)} {Value(readRegs, 6)}");
            // An FC04 reply is shown with its request's start address.
            MonitorShows(form, "주소2048=1234");

            // A second click on the same button disconnects; the status is checked at once with no
            // wait, so Disconnected must be set within the click.
            connect.PerformClick();
            Assert.Equal("Disconnected", status.Text);
        });
    }

    [Fact]
    public void ModbusRefusesBadCellsAndShowsErrorWithNothingListening()
    {
        // No StandIn is started here, so the connect at the end must end in Error.
        WithForm(form =>
        {
            var writeCoils = Ui.Field<DataGridView>(form, "dgvMbWriteCoil");
            var writeRegs = Ui.Field<DataGridView>(form, "dgvMbWriteReg");
            // The inner assertion checks that TypeIntoCell reported the edit as refused, and
            // ClosingMessageBox returns the refusal box's text; 2 is refused in a coil row, and
            // 65536 is one over the register maximum.
            Assert.Equal("0 or 1 only.", ClosingMessageBox(() => Assert.False(TypeIntoCell(writeCoils, 0, "2"))));
            Assert.Equal("Valid Number (0~65535) required.", ClosingMessageBox(() => Assert.False(TypeIntoCell(writeRegs, 0, "65536"))));
            // 65535, the top of the range, is accepted.
            Assert.True(TypeIntoCell(writeRegs, 1, "65535"));
            // Switched to Int32, a row pair keeps both words: low 4464 and high 1 give 70000.
            Assert.True(TypeIntoCell(writeRegs, 4, "4464"));
            Assert.True(TypeIntoCell(writeRegs, 5, "1"));
            SwitchRow(writeRegs, 4, "Mode: Int32 (32-bit)");
            // The pair shows as one value in the first row and "---" in the second: 1 × 65536 +
            // 4464 = 70000.
            Assert.Equal(("70000", "---"), (Value(writeRegs, 4), Value(writeRegs, 5)));

            Ui.Field<TextBox>(form, "txtModbusIp").Text = "127.0.0.1";
            Ui.Field<Button>(form, "btnModbusConnect").PerformClick();
            var status = Ui.Field<Label>(form, "lblModbusStatus");
            Assert.True(Ui.PumpUntil(() => status.Text == "Error"), status.Text);
        });
    }

    [Fact]
    public void EipWordsComeBackAndABitRowChangesItsWord()
    {
        using var standIn = StandIn.Start("eip");
        WithForm(form =>
        {
            SelectTab(form, "EtherNet/IP");
            var ip = Ui.Field<TextBox>(form, "txtEipIp");
            var connect = Ui.Field<Button>(form, "btnEipConnect");
            var status = Ui.Field<Label>(form, "lblEipStatus");
            // An empty address is tried first, and the tab must report it in the status label.
            ip.Text = "";
            connect.PerformClick();
            Assert.True(Ui.PumpUntil(() => status.Text == "Error: Robot IP is empty."), status.Text);

            ip.Text = "127.0.0.1";
            connect.PerformClick();
            Assert.True(Ui.PumpUntil(() => status.Text == "Class 1 I/O Connected" && connect.Text == "Disconnect"), status.Text);
            var write = Ui.Field<DataGridView>(form, "dgvEipOutput");
            var read = Ui.Field<DataGridView>(form, "dgvEipInput");
            Assert.True(TypeIntoCell(write, 0, "4660"));
            // Word InW[33] opens into its two bytes, its low byte into eight bits; bit 3 is In[531].
            ClickCell(write, 1, 0);
            // Column 0 holds the expand cell. The first click opens word row 1 into byte rows 2
            // and 3. The second click opens byte row 2 into bit rows 3 to 10, so row 6 is bit 3.
            ClickCell(write, 2, 0);
            // The bit's label follows word × 16 + bit: 33 × 16 + 3 = 531.
            Assert.Equal("    -> In[531]", write.Rows[6].Cells[1].Value);
            Assert.True(TypeIntoCell(write, 6, "1"));
            // Bit 3 set alone makes its word 2^3 = 8, so the bit edit is carried into word row 1.
            Assert.Equal("8", Value(write, 1));
            Assert.True(Ui.PumpUntil(() => Value(read, 0) == "4660" && Value(read, 1) == "8"), $"{Value(read, 0)} {Value(read, 1)}");
            MonitorShows(form, "Assembly 101 Robot→PC");

            connect.PerformClick();
            // Unlike the Modbus disconnect, this one is waited on for both the label and the
            // caption.
            Assert.True(Ui.PumpUntil(() => status.Text == "Disconnected" && connect.Text == "Connect"), status.Text);
        });
    }

    [Fact]
    public void McServesTheRobotsBatchReadAndWriteFromTheStartAddresses()
    {
        // No StandIn exists when the body starts: the PC side opens the port first, and the robot
        // side is started afterwards.
        WithForm(form =>
        {
            SelectTab(form, "MC");
            var ip = Ui.Field<ComboBox>(form, "cbMcIp");
            var open = Ui.Field<Button>(form, "btnMcConnect");
            var status = Ui.Field<Label>(form, "lblMcStatus");
            var write = Ui.Field<DataGridView>(form, "dgvMcWrite");
            var read = Ui.Field<DataGridView>(form, "dgvMcRead");
            // The list's first address is the one the stand-in dials by default.
            string pcIp = (string)ip.SelectedItem;
            // 5050 is the port typed here and also the one passed to StandIn.Start below.
            Ui.Field<TextBox>(form, "txtMcPort").Text = "5050";
            open.PerformClick();
            // The caption is checked without waiting, so opening the port must finish within the
            // click.
            Assert.Equal("Close Port", open.Text);
            // Declared inside the body, this StandIn is disposed before WithForm's finally closes
            // the form.
            using var standIn = StandIn.Start("mc", "--port", "5050");

            // The robot reads D0.. and writes what it read to D1000..
            Assert.True(TypeIntoCell(write, 0, "777"));
            // 777 travels out through D0, which the robot reads, and back through D1000, which it
            // writes, landing in read row 0.
            Assert.True(Ui.PumpUntil(() => Value(read, 0) == "777"), Value(read, 0));
            // The status names the client by the first listed address; the port after the colon is
            // not checked.
            Assert.StartsWith($"Client connected: {pcIp}:", status.Text);
            // Replies are shown with their requests' D ranges.
            MonitorShows(form, "D0~D127", "D1000~D1127");

            // IN start 5: write row 0 is D5, so the robot writes it back to D1005.
            Ui.Field<TextBox>(form, "txtMcWriteStart").Text = "5";
            // The row label changes as soon as the start box text changes, with no click.
            Assert.Equal("InW[32] (D5)", write.Rows[0].Cells[1].Value);
            // Write row 0 still holds 777, now at D5, so it comes back at D1005, which is read row
            // 5 while the read start is still 1000.
            Assert.True(Ui.PumpUntil(() => Value(read, 5) == "777"), Value(read, 5));
            // OUT start 1010: read row 0 is D1010, which carries D10, write row 5.
            Ui.Field<TextBox>(form, "txtMcReadStart").Text = "1010";
            Assert.Equal("OutW[32] (D1010)", read.Rows[0].Cells[1].Value);
            // Write row 5 is D10 (write start 5 + row 5), the register that read row 0 now
            // carries.
            Assert.True(TypeIntoCell(write, 5, "555"));
            Assert.True(Ui.PumpUntil(() => Value(read, 0) == "555"), Value(read, 0));

            open.PerformClick();
            // Closing is checked at once for both the status and the caption.
            Assert.Equal("Port Closed", status.Text);
            Assert.Equal("Open Port", open.Text);
        });
    }

    [Fact]
    public void SocketSendsEachDataKindAndShowsWhatComesBack()
    {
        // Port 9050 matches the port typed into the tab below.
        using var standIn = StandIn.Start("echo", "--port", "9050");
        WithForm(form =>
        {
            SelectTab(form, "TCP/IP Socket");
            var connect = Ui.Field<Button>(form, "btnSocketConnect");
            var status = Ui.Field<Label>(form, "lblSocketStatus");
            var received = Ui.Field<TextBox>(form, "txtSocketReceive");
            var table = Ui.Field<DataGridView>(form, "dgvSocketReceiveTable");
            Ui.Field<TextBox>(form, "txtSocketIp").Text = "127.0.0.1";
            Ui.Field<TextBox>(form, "txtSocketPort").Text = "9050";
            connect.PerformClick();
            Assert.True(Ui.PumpUntil(() => status.Text == "Connected 127.0.0.1:9050"), status.Text);
            // The frame monitor is opened before anything is sent; MonitorShows later clicks the
            // same button.
            Ui.Find<Button>(Ui.Field<TabControl>(form, "tabControl").SelectedTab, "Frame Monitor").PerformClick();

            // Send sets the data kind, byte order and text, and clears the receive box so that an
            // earlier reply cannot satisfy the wait. It then clicks Send on the current tab and
            // waits until the box starts with the expected text.
            void Send(string kind, string endian, string text, string expected)
            {
                Ui.Field<ComboBox>(form, "cbSocketDataType").SelectedItem = kind;
                Ui.Field<ComboBox>(form, "cbSocketEndian").SelectedItem = endian;
                Ui.Field<TextBox>(form, "txtSocketSend").Text = text;
                received.Text = "";
                Ui.Find<Button>(Ui.Field<TabControl>(form, "tabControl").SelectedTab, "Send").PerformClick();
                Assert.True(Ui.PumpUntil(() => received.Text.StartsWith(expected)), received.Text);
            }
            Send("String", "Little Endian", "START", "START");
            // 100 is 0x64, so little-endian Int32 puts 64 first and big-endian puts it last;
            // either way the table decodes it back to 100.
            Send("Int32", "Little Endian", "100", "64 00 00 00");
            Assert.Equal("100", Value(table, 0));
            Send("Int32", "Big Endian", "100", "00 00 00 64");
            Assert.Equal("100", Value(table, 0));
            // The table type is switched to Float before the float send, so the table shows 1.000;
            // as a little-endian IEEE 754 single, 1.0 is 00 00 80 3F.
            Ui.Field<ComboBox>(form, "cbSocketTableType").SelectedItem = "Float";
            Send("Float", "Little Endian", "1", "00 00 80 3F");
            Assert.Equal("1.000", Value(table, 0));
            Send("Hex", "Little Endian", "AA 01 FF", "AA 01 FF");
            Ui.Field<ComboBox>(form, "cbSocketTableType").SelectedItem = "Int32";
            var sendTable = Ui.Field<DataGridView>(form, "dgvSocketSendTable");
            // Table mode sends the send grid. Only rows 0 and 255 are set, so big-endian row 0
            // starts 00 00 00 01 and the zero row 1 adds four zero bytes.
            sendTable.Rows[0].Cells[1].Value = "1";
            sendTable.Rows[255].Cells[1].Value = "-2";
            Send("Table", "Big Endian", "", "00 00 00 01 00 00 00 00");
            // 256 rows of 4 bytes make the 1024 bytes logged below, and the echo fills a 256-row
            // receive table whose last row is -2.
            Assert.Equal(256, table.Rows.Count);
            Assert.Equal("-2", Value(table, 255));

            string log = Ui.Field<TextBox>(form, "txtSocketLog").Text;
            Assert.Contains("TX 5 bytes: START", log);
            Assert.Contains("RX 5 bytes: START", log);
            Assert.Contains("TX 4 bytes: 00 00 00 64", log);
            Assert.Contains("RX 1024 bytes: 00 00 00 01", log);
            MonitorShows(form, "TCP 송신 · START", "TCP 수신 · 00 00 00 64");
            // The expected text is empty, so the wait inside Send passes at once; only the
            // returned box text is checked.
            string? refusal = ClosingMessageBox(() => Send("Hex", "Little Endian", "ABC", ""));
            Assert.StartsWith("Invalid Hex value: ", refusal);

            connect.PerformClick();
            Assert.True(Ui.PumpUntil(() => status.Text == "Disconnected" && connect.Text == "Connect"), status.Text);
        });
    }

    [Fact]
    public void VirtualBusHelloFillsTheProjectViewsAndInputWordsComeBackFromTheOlp()
    {
        using var standIn = StandIn.Start("virtualbus");
        WithForm(form =>
        {
            TabPage page = SelectTab(form, "Virtual Bus");
            var open = Ui.Field<Button>(form, "btnVirtualBusOpen");
            var status = Ui.Field<Label>(form, "lblVirtualBusStatus");
            open.PerformClick();
            Assert.True(Ui.PumpUntil(() => status.Text == "OLP: StandIn Robot" && open.Text == "Disconnect"), status.Text);
            var project = Ui.Field<Label>(form, "lblVirtualBusProject");
            // The project label carries the OLP name, model and label count, and the 10 labels and
            // 4 mapping rows fill the two grids.
            Assert.True(Ui.PumpUntil(() => project.Text == "OLP: StandIn Robot  Model: DeviceStandIn  Labels: 10"), project.Text);
            Assert.Equal(10, Ui.Field<DataGridView>(form, "dgvVirtualBusLabels").Rows.Count);
            Assert.Equal(4, Ui.Field<DataGridView>(form, "dgvVirtualBusRemoteMapping").Rows.Count);
            // The toolbar sits above the label grid, not over it.
            var labels = Ui.Field<DataGridView>(form, "dgvVirtualBusLabels");
            // The grid's top edge and the bottom of the button's parent are compared in screen
            // coordinates, so the grid must begin at or below the toolbar.
            Assert.True(labels.RectangleToScreen(labels.ClientRectangle).Top >= open.Parent.RectangleToScreen(open.Parent.ClientRectangle).Bottom);

            var write = Ui.Field<DataGridView>(form, "dgvVirtualBusOutput");
            var read = Ui.Field<DataGridView>(form, "dgvVirtualBusInput");
            Assert.True(TypeIntoCell(write, 0, "321"));
            Assert.True(Ui.PumpUntil(() => Value(read, 0) == "321"), Value(read, 0));
            Assert.True(TypeIntoCell(write, 1, "55"));
            // Only the start of the last-sent label is checked: the word and its value.
            Assert.StartsWith("TX: InW[33]=55 ", Ui.Field<Label>(form, "lblVirtualBusLastTx").Text);
            MonitorShows(form, "WebSocket · inputSnapshot", "WebSocket · outputSnapshot");

            // "Speed" is InW[32], the first word of the write grid; the OLP loops it back to OutW[32].
            var picker = Ui.Field<ComboBox>(form, "cbVirtualBusAddress");
            // Single throws unless exactly one choice is labeled Speed.
            picker.SelectedItem = picker.Items.Cast<VirtualBusAddressChoice>().Single(c => c.Label == "Speed");
            Ui.Field<TextBox>(form, "txtVirtualBusValue").Text = "1234";
            // ON writes the typed value to the picked word, which must show in write row 0 at
            // once.
            Ui.Find<Button>(page, "ON").PerformClick();
            Assert.Equal("1234", Value(write, 0));
            Assert.True(Ui.PumpUntil(() => Value(read, 0) == "1234"), Value(read, 0));

            // Start is mapped to In[512], bit 0 of that word: on for 200 ms, then off.
            Ui.Field<Button>(form, "btnVirtualBusRemoteStart").PerformClick();
            // 1235 is 1234 with bit 0 set; the 2000 ms waits give the 200 ms pulse time to rise
            // and then fall.
            Assert.True(Ui.PumpUntil(() => Value(write, 0) == "1235", 2000), Value(write, 0));
            Assert.True(Ui.PumpUntil(() => Value(write, 0) == "1234", 2000), Value(write, 0));

            // A hello whose start entry is unmapped leaves Start off, and an entry with a
            // fractional field is skipped.
            using (var hello = System.Text.Json.JsonDocument.Parse("{\"robotName\":\"R2\",\"remoteIoMapping\":["
                + "{\"ioType\":0,\"memAddr\":0,\"length\":1,\"address\":\"In[512]\",\"command\":\"start\",\"mapped\":false},"
                + "{\"ioType\":0,\"memAddr\":1.5,\"length\":1,\"address\":\"In[513]\",\"command\":\"stop\"},"
                + "{\"ioType\":0,\"memAddr\":2,\"length\":1,\"address\":\"In[514]\",\"command\":\"reset\"}]}"))
                typeof(Form1).GetMethod("HandleVirtualBusHello", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, new object[] { hello.RootElement.Clone() });
            // The hello is handed straight to the private handler by reflection, with Clone so the
            // element outlives the JsonDocument disposed by the using statement; the status must
            // then take the new robot name.
            Assert.True(Ui.PumpUntil(() => status.Text == "OLP: R2"), status.Text);
            // Of the three entries, the one with memAddr 1.5 is dropped, which leaves 2 mapping
            // rows.
            Assert.Equal(2, Ui.Field<DataGridView>(form, "dgvVirtualBusRemoteMapping").Rows.Count);
            // Start is listed but marked unmapped, so its button is disabled, while reset's button
            // stays enabled.
            Assert.Equal((false, true), (Ui.Field<Button>(form, "btnVirtualBusRemoteStart").Enabled, Ui.Field<Button>(form, "btnVirtualBusRemoteReset").Enabled));

            open.PerformClick();
            Assert.True(Ui.PumpUntil(() => status.Text == "Disconnected" && open.Text == "Connect"), status.Text);
        });
    }

    [Fact]
    public void EipDisconnectDuringTheConnectUnregistersTheNewSession()
    {
        // The test waits on asked after Connect, clicks Disconnect, and only then sets answer, so
        // the target's reply arrives after the disconnect.
        using var asked = new ManualResetEventSlim();
        using var answer = new ManualResetEventSlim();
        // The tab probes the port once, then registers; the target answers after Disconnect.
        var target = StandInLinkTests.SilentEipTarget(1, asked, answer);
        WithForm(form =>
        {
            SelectTab(form, "EtherNet/IP");
            Ui.Field<TextBox>(form, "txtEipIp").Text = "127.0.0.1";
            var connect = Ui.Field<Button>(form, "btnEipConnect");
            connect.PerformClick();
            Assert.True(Ui.PumpUntil(() => asked.IsSet), Ui.Field<Label>(form, "lblEipStatus").Text);
            connect.PerformClick();
            answer.Set();
            // target.Result is read only after IsCompleted is true, so reading it does not block
            // the thread running the form.
            Assert.True(Ui.PumpUntil(() => target.IsCompleted, 15000));
            Assert.Equal(0x66, target.Result);
        });
    }

    [Fact]
    public void ClosingTheWindowStopsTheOpenLinks()
    {
        // One StandIn serves all four links, with the echo on 9051 as typed below.
        using var standIn = StandIn.Start("modbus", "eip", "virtualbus", "echo", "--port", "9051");
        WithForm(form =>
        {
            // Open brings the tab forward and types the address unless the field name is empty. It
            // then clicks the button and waits for the label prefix; the failure message names the
            // tab.
            void Open(string tab, string ip, string button, string label, string connected)
            {
                SelectTab(form, tab);
                if (ip != "") Ui.Field<TextBox>(form, ip).Text = "127.0.0.1";
                Ui.Field<Button>(form, button).PerformClick();
                Assert.True(Ui.PumpUntil(() => Ui.Field<Label>(form, label).Text.StartsWith(connected)), tab + ": " + Ui.Field<Label>(form, label).Text);
            }
            Open("Modbus TCP", "txtModbusIp", "btnModbusConnect", "lblModbusStatus", "Connected");
            Open("EtherNet/IP", "txtEipIp", "btnEipConnect", "lblEipStatus", "Class 1 I/O Connected");
            Ui.Field<TextBox>(form, "txtSocketPort").Text = "9051";
            Open("TCP/IP Socket", "txtSocketIp", "btnSocketConnect", "lblSocketStatus", "Connected");
            Open("Virtual Bus", "", "btnVirtualBusOpen", "lblVirtualBusStatus", "OLP:");
            // The Modbus client object is taken before closing so that its Connected state can be
            // checked after disposal, whatever the field then holds.
            var modbus = Ui.Field<System.Net.Sockets.TcpClient>(form, "modbusClient");

            form.Close();
            // The form must be disposed within 5 s; after that, every link flag must be false and
            // every client field null.
            Assert.True(Ui.PumpUntil(() => form.IsDisposed, 5000));
            Assert.False(Ui.Field<bool>(form, "isModbusConnected") || modbus.Connected);
            Assert.False(Ui.Field<bool>(form, "isEipConnected"));
            Assert.Null(Ui.Field<RobotEipClient?>(form, "eipClient"));
            Assert.Null(Ui.Field<System.Net.Sockets.TcpClient?>(form, "socketClient"));
            Assert.Null(Ui.Field<VirtualBusClient?>(form, "virtualBusClient"));
            Assert.False(Ui.Field<bool>(form, "isVirtualBusOpen"));
        });
    }

    /// <summary>Opens the main window on an STA thread, runs the body, and closes the window.</summary>
    private static void WithForm(Action<Form1> body)
    {
        Ui.Run(() =>
        {
            var form = new Form1();
            try
            {
                form.Show();
                Ui.Pump(200);
                body(form);
            }
            finally
            {
                // Close runs in finally so that a failed assertion still closes the window;
                // Dispose follows only if the form is still not disposed after 5 s.
                form.Close();
                Ui.PumpUntil(() => form.IsDisposed, 5000);
                if (!form.IsDisposed) form.Dispose();
            }
        });
    }

    /// <summary>
    /// Runs the action while a timer closes the first message box it shows (MessageBox.Show is
    /// modal, and its loop still runs the timer) and returns that box's message.
    /// </summary>
    private static string? ClosingMessageBox(Action action)
    {
        string? text = null;
        // A Windows Forms timer ticks on the UI thread, so the lookup and Close below run there,
        // inside the message box's modal loop.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // The box is found among the open forms by type name; ticks before it appears return
            // without stopping the timer.
            Form? box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox"));
            if (box == null) return;
            // The timer is stopped first so that later ticks cannot close a second box.
            timer.Stop();
            // Mono's message box keeps its text in this field.
            text = (string?)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(box) ?? box.Text;
            box.Close();
        };
        timer.Start();
        action();
        // After the action returns, the wait still lets a box shown later be caught; text stays
        // null if none appears within 3 s.
        Ui.PumpUntil(() => text != null, 3000);
        return text;
    }

    /// <summary>
    /// Opens the frame monitor with the selected tab's button and waits until a recent row shows
    /// each text.
    /// </summary>
    private static void MonitorShows(Form1 form, params string[] texts)
    {
        Ui.Find<Button>(Ui.Field<TabControl>(form, "tabControl").SelectedTab, "Frame Monitor").PerformClick();
        // The grid is taken from the form's frame monitor window after the click.
        var frames = Ui.Field<DataGridView>(Ui.Field<FrameMonitorForm>(form, "frameMonitorForm"), "frameGrid");
        // Only the last 100 rows are searched, in every cell's text.
        bool Shown(string text) => frames.Rows.Cast<DataGridViewRow>().Reverse().Take(100)
            .Any(row => row.Cells.Cast<DataGridViewCell>().Any(cell => cell.Value?.ToString()?.Contains(text) == true));
        foreach (string text in texts)
            Assert.True(Ui.PumpUntil(() => Shown(text)), text);
    }

    /// <summary>Brings a tab to the front; a button on a hidden tab ignores PerformClick.</summary>
    private static TabPage SelectTab(Form1 form, string text)
    {
        TabControl tabs = Ui.Field<TabControl>(form, "tabControl");
        // Single throws if no tab, or more than one, has the text.
        tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == text);
        Ui.Pump(100);
        return tabs.SelectedTab;
    }

    /// <summary>
    /// Reads the same last-column cell that TypeIntoCell writes; the result is null when the cell
    /// is empty.
    /// </summary>
    private static string? Value(DataGridView grid, int row) => grid.Rows[row].Cells[grid.Columns.Count - 1].Value?.ToString();

    /// <summary>Types the text into the value cell of a row as an edit; false when the grid refuses it.</summary>
    private static bool TypeIntoCell(DataGridView grid, int row, string text)
    {
        grid.CurrentCell = grid.Rows[row].Cells[grid.Columns.Count - 1];
        // The text goes through BeginEdit and the editing control, so the grid's own validation
        // runs as it does for typing.
        grid.BeginEdit(true);
        grid.EditingControl!.Text = text;
        bool accepted = grid.EndEdit();
        if (!accepted) grid.CancelEdit(); // as Esc does after a refused value
        Ui.Pump(20);
        // The result is true only when EndEdit succeeds and the cell then shows exactly the typed
        // text, so a value the grid reformats counts as false.
        return accepted && Value(grid, row) == text;
    }

    /// <summary>A click on a cell's content, such as the "+" button cell of a word row.</summary>
    private static void ClickCell(DataGridView grid, int row, int column)
    {
        // The protected OnCellContentClick is invoked by reflection, which raises CellContentClick
        // with no mouse input.
        typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(grid, new object[] { new DataGridViewCellEventArgs(column, row) });
    }

    /// <summary>Picks an item of the grid's right-click menu for a row.</summary>
    private static void SwitchRow(DataGridView grid, int row, string menuItem)
    {
        // The row is made current before the menu item is clicked; Single throws unless exactly
        // one item has the text.
        grid.CurrentCell = grid.Rows[row].Cells[grid.Columns.Count - 1];
        grid.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(i => i.Text == menuItem).PerformClick();
    }
}
