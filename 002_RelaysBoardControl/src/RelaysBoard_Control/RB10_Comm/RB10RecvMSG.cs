using System;

namespace RelaysBoard_Control.RB10_Comm
{
    /// <summary>
    /// One packet taken from a link's receive queue; Data is empty when nothing was taken.
    /// </summary>
    public class RB10RecvMSG
    {
        public string Data { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; }
    }

    [Flags]
    public enum RB10RecvStatus
    {
        Msg_OK = 0,
        Msg_QueueEmpty = 1,         // no whole packet waits
        Msg_ToShort = 2,
        Msg_ToLong = 4,
        Msg_IllegalOperation = 8    // the queue could not be read
    }

    /// <summary>
    /// COMMAND:PARAMETER:STATE:TEXT and the terminator; the shortest is "IN:1:ON:\n".
    /// </summary>
    public static class RB10PacketConst
    {
        public const byte Terminator = 0x0A;
        public const int MinimalPacketLength = 9;
        public const int MaximumPacketLength = 64;
    }
}
