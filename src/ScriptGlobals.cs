/*
 * Gives scripts indexed bit and word access to the HMI grids. The constructor picks a protocol
 * from the grid key and points each accessor at the matching write or read grid. Every accessor
 * runs on the form's UI thread through Invoke, reads the form's private hmiGridMap by reflection,
 * finds the row whose first cell equals the index, and reads or writes that row's last column as
 * text.
 */
using System;

using System.Numerics;
using System.Threading;
using System.Windows.Forms;

using NModbus;

namespace Communications_tool
{
#region Functions

public class ScriptGlobals
{
    public BitWriter Out { get; set; }
    public WordWriter OutW { get; set; }
    public BitReader In { get; set; }
    public WordReader InW { get; set; }

    public ScriptGlobals(Form1 form, string gridKey)
    {
        // 🌟 強大的關鍵字過濾系統：鎖定驅動器類型，杜絕任何來源錯亂！
        string activeProto = "";
        // Checked in order Modbus, EIP, MC, and case-sensitive, so a key containing both "Modbus"
        // and "MC" counts as Modbus. For example, "[EIP] Read (OutW)" sends Out and OutW to "[EIP]
        // Write (InW)". An unrecognised key points all four accessors at the key itself.
        if (gridKey.Contains("Modbus")) activeProto = "Modbus";
        else if (gridKey.Contains("EIP")) activeProto = "EIP";
        else if (gridKey.Contains("MC")) activeProto = "MC";

        // 根據鎖定好的大分類指引，轉發到對應的數據機
        string outRegKey = (activeProto == "Modbus") ? "[Modbus] Write Coils" : (activeProto == "MC") ? "[MC] Write (D)" : (activeProto == "EIP") ? "[EIP] Write (InW)" : gridKey;
        // For MC, bit and word accessors share the same D grids.
        string outWRegKey = (activeProto == "Modbus") ? "[Modbus] Write Regs" : (activeProto == "MC") ? "[MC] Write (D)" : (activeProto == "EIP") ? "[EIP] Write (InW)" : gridKey;
        string inRegKey = (activeProto == "Modbus") ? "[Modbus] Read Coils" : (activeProto == "MC") ? "[MC] Read (D)" : (activeProto == "EIP") ? "[EIP] Read (OutW)" : gridKey;
        string inWRegKey = (activeProto == "Modbus") ? "[Modbus] Read Regs" : (activeProto == "MC") ? "[MC] Read (D)" : (activeProto == "EIP") ? "[EIP] Read (OutW)" : gridKey;

        Out = new BitWriter(form, outRegKey);
        OutW = new WordWriter(form, outWRegKey);
        In = new BitReader(form, inRegKey);
        InW = new WordReader(form, inWRegKey);
    }
    public void Delay(int ms)
    {
        // Blocks the calling script thread for the given milliseconds.
        Thread.Sleep(ms);
    }
}
public class BitWriter
{
    private Form1 form; private string targetGrid;
    public BitWriter(Form1 f, string grid) { form = f; targetGrid = grid; }
    public int this[int id]
    {
        get { return 0; }
        set
        {
            // Invoke blocks the caller until the UI thread has run the update.
            form.Invoke(new Action(() =>
            {
                var mapField = form.GetType().GetField("hmiGridMap", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var map = (System.Collections.Generic.Dictionary<string, DataGridView>)mapField.GetValue(form);
                // An unknown grid key makes the write a silent no-op.
                if (!map.ContainsKey(targetGrid)) return;

                DataGridView dgv = map[targetGrid];
                int valCol = dgv.Columns.Count - 1;
                foreach (DataGridViewRow row in dgv.Rows)
                {
                    // Only the first row whose first cell text equals the index is written. For
                    // example, Out[3] = 1 puts "1" in the last column of row "3". With no matching
                    // row, nothing changes.
                    if (row.Cells[0].Value?.ToString() == id.ToString())
                    {
                        row.Cells[valCol].Value = value.ToString(); break;
                    }
                }
            }));
        }
    }
}
public class WordWriter
{
    private Form1 form; private string targetGrid;
    public WordWriter(Form1 f, string grid) { form = f; targetGrid = grid; }
    public int this[int id]
    {
        get { return 0; }
        set
        {
            form.Invoke(new Action(() =>
            {
                var mapField = form.GetType().GetField("hmiGridMap", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var map = (System.Collections.Generic.Dictionary<string, DataGridView>)mapField.GetValue(form);
                if (!map.ContainsKey(targetGrid)) return;

                DataGridView dgv = map[targetGrid];
                int valCol = dgv.Columns.Count - 1;
                foreach (DataGridViewRow row in dgv.Rows)
                {
                    if (row.Cells[0].Value?.ToString() == id.ToString())
                    {
                        dgv.Rows[row.Index].Cells[valCol].Value = value.ToString(); break;
                    }
                }
            }));
        }
    }
}
public class BitReader
{
    private Form1 form; private string targetGrid;
    public BitReader(Form1 f, string grid) { form = f; targetGrid = grid; }
    public bool this[int id]
    {
        get
        {
            bool result = false;
            form.Invoke(new Action(() =>
            {
                var mapField = form.GetType().GetField("hmiGridMap", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var map = (System.Collections.Generic.Dictionary<string, DataGridView>)mapField.GetValue(form);
                if (!map.ContainsKey(targetGrid)) return;

                foreach (DataGridViewRow row in map[targetGrid].Rows)
                {
                    if (row.Cells[0].Value?.ToString() == id.ToString())
                    {
                        // True only when the cell text is exactly "1". "True", "2" or an empty
                        // cell all read as false, as do a missing grid or row.
                        result = row.Cells[map[targetGrid].Columns.Count - 1].Value?.ToString() == "1"; break;
                    }
                }
            }));
            return result;
        }
    }
}
public class WordReader
{
    private Form1 form; private string targetGrid;
    public WordReader(Form1 f, string grid) { form = f; targetGrid = grid; }
    public int this[int id]
    {
        get
        {
            int result = 0;
            form.Invoke(new Action(() =>
            {
                var mapField = form.GetType().GetField("hmiGridMap", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var map = (System.Collections.Generic.Dictionary<string, DataGridView>)mapField.GetValue(form);
                if (!map.ContainsKey(targetGrid)) return;

                foreach (DataGridViewRow row in map[targetGrid].Rows)
                {
                    if (row.Cells[0].Value?.ToString() == id.ToString())
                    {
                        // When parsing fails, TryParse leaves 0, so "12" reads as 12 while "abc",
                        // an empty cell or a missing row read as 0.
                        int.TryParse(row.Cells[map[targetGrid].Columns.Count - 1].Value?.ToString(), out result); break;
                    }
                }
            }));
            return result;
        }
    }
}
#endregion
}
