/*
 * Keeps one tag's settings as public fields with defaults, which callers read and set directly,
 * and copies them with Clone so an edited copy leaves the original unchanged.
 */
using System.Text.Json;
using System.Net.Sockets;
using NModbus;
using System.Drawing.Drawing2D;

namespace Communications_tool
{
    public class HmiTag
    {
        public string GridKey = "";
        public string IdKey = "";
        public string DataType = "UInt16";
        /// <summary>
        /// Type has no initializer, so it stays null until a caller assigns it.
        /// </summary>
        public string Type;
        public string Text = "Label";
        public System.Drawing.ContentAlignment TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        public string WriteValue = "0";
        public string CodeContent = "";
        public bool UseScriptMode;
        public string ProgramMode = SequenceProgramModes.Manual;
        public string SequenceJson = "";

        // --- [순수 IO 제어용] ---
        public string CondTargetInfo = "";
        public string CondOp = "==";
        public string CondVal = "ON";
        public string TrueTargetInfo = "";
        public string TrueVal = "ON";
        public string TrueDelay = "0";
        public string FalseTargetInfo = "";
        public string FalseVal = "";
        public string FalseDelay = "0";

        // --- [표기법 및 단위 독립 제어] ---
        public string DisplayFormat = "Dex";
        public int BitIndex;
        /// <summary>
        /// With the defaults, BitIndex 0 and BitLength 1 select a single bit at position 0.
        /// </summary>
        public int BitLength = 1;

        // --- [클릭 이벤트/팝업 제어] ---
        public bool IsReadOnly = false;
        public bool ShowAddressAsText = true;
        public bool ShowAddressAndText = false;
        public string ActionType = "Toggle";
        public bool UseMultiTarget = false;
        public string MultiTargetInfo = "";
        public long LastTriggerTicks = 0;
        public int WidgetId = 0;

        public HmiTag Clone()
        {
            // Every field is a string, number, bool or enum value, so this shallow copy shares no
            // mutable state with the source.
            return (HmiTag)this.MemberwiseClone();
        }
    }
}
