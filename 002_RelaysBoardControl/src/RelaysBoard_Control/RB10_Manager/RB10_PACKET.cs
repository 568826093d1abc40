using System;
using System.ComponentModel;
using RelaysBoard_Control.RB10_Comm;

namespace RelaysBoard_Control.RB10_Manager
{
    public enum RB10_COMMAND
    {
        EVT,    // events on or off
        REL,    // relay 1..4
        USB,    // USB port 1..2
        BUS,
        LED,    // LED 1..3
        RST,    // restart the board
        INA,    // all inputs, as a bitmask in the text
        IN,     // one input's event
        BTN,    // the button
        VER,    // firmware version, in the text
        BOOTUP  // sent by the board after every start, the BootMessage number in the text
    }

    public enum RB10_STATE
    {
        OFF,
        ON,
        REQUEST,
        UNDEFINED
    }

    /// <summary>
    /// Why the board started, the text of its BOOTUP packet.
    /// </summary>
    public enum BootMessage
    {
        [Description("Power-on reset")]
        PowerOn = 0,
        [Description("Software reset (RST command)")]
        SoftwareReset = 1,
        [Description("Reset pin")]
        ResetPin = 2
    }

    /// <summary>
    /// One packet of the board's protocol: COMMAND:PARAMETER:STATE:TEXT and the terminator.
    /// </summary>
    public class RB10_PACKET
    {
        public RB10_COMMAND Command { get; set; }
        public int Parameter { get; set; }
        public RB10_STATE State { get; set; }
        public string FreeText { get; set; } = string.Empty;
        public string PacketData { get; set; }
        public DateTime Timestamp { get; set; }
        public int Count { get; set; }

        /// <summary>A packet to send, with no text.</summary>
        public RB10_PACKET(RB10_COMMAND command, int parameter, RB10_STATE state)
        {
            Command = command;
            Parameter = parameter;
            State = state;
            PacketData = command + ":" + parameter + ":" + state + ":" + (char)RB10PacketConst.Terminator;
        }

        /// <summary>A received packet; one that cannot be read throws a FormatException.</summary>
        public RB10_PACKET(string packetdata)
        {
            PacketData = packetdata;
            string[] fields = packetdata.TrimEnd((char)RB10PacketConst.Terminator).Split(':');
            if (fields.Length != 4)
                throw new FormatException("RB10 packet without four fields: " + packetdata);

            Command = parse<RB10_COMMAND>(fields[0]);
            Parameter = int.Parse(fields[1]);
            State = parse<RB10_STATE>(fields[2]);
            FreeText = fields[3];
        }

        private static T parse<T>(string name)
        {
            if (!Enum.IsDefined(typeof(T), name))
                throw new FormatException("Unknown RB10 " + typeof(T).Name + ": " + name);
            return (T)Enum.Parse(typeof(T), name);
        }
    }
}
