/*
 * Holds one S-record's address, data length, record type, checksum and data bytes.
 */
using System;

namespace LibGIS.Net
{
    public class SRecordStructure
    {
        public uint address;
        public int dataLen;
        public int type;
        public Byte checksum;
        public Byte[] data = new Byte[32];
    }
}
