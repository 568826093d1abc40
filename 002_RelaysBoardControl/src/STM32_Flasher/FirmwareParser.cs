/*
 * Turns a firmware stream into a FirmwareImage chosen by source type. BIN copies the bytes as they
 * are, CPLD_HEXX joins the hex pairs of every line, and Intel HEX records fill a sparse address
 * map that toImage flattens into one 0xFF-padded block with its start address. readLines numbers
 * the trimmed lines so that each Line can build a FormatException naming where parsing stopped.
 * LoadNewFirmware must run before Firmware is read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace STM32_Flasher
{
    /// <summary>
    /// NON and SREC reach the default branch of LoadNewFirmware, which throws
    /// NotSupportedException.
    /// </summary>
    public enum FWSourceType
    {
        NON,
        BIN,        // the bytes as they are, for the start of flash
        STM_HEX,    // Intel HEX
        CPLD_HEXX,  // text of hex digit pairs, white space ignored
        SREC        // Motorola S-records: not supported
    }

    /// <summary>
    /// A firmware image: its bytes and the address of the first; Address is null for "the start of the
    /// target's flash".
    /// </summary>
    public class FirmwareImage
    {
        /// <summary>
        /// BIN and CPLD_HEXX leave it null; Intel HEX gives its lowest written address, or null
        /// when there are no data records.
        /// </summary>
        public uint? Address { get; }
        public byte[] Data { get; }

        public FirmwareImage(uint? address, byte[] data)
        {
            Address = address;
            Data = data;
        }
    }

    public class FirmwareParser
    {
        private readonly Stream _source;
        private readonly FWSourceType _type;

        /// <summary>
        /// A parse that throws leaves the earlier value, since each case builds the whole image
        /// before assigning it.
        /// </summary>
        public FirmwareImage Firmware { get; private set; }

        public FirmwareParser(Stream source, FWSourceType type)
        {
            _source = source;
            _type = type;
        }

        /// <summary>
        /// Reads the source by its type into Firmware. False when it holds no data; a malformed file
        /// throws a FormatException that names the line.
        /// </summary>
        public bool LoadNewFirmware()
        {
            switch (_type)
            {
                case FWSourceType.BIN:
                    // Copies from the stream's current position to its end.
                    MemoryStream bytes = new MemoryStream();
                    _source.CopyTo(bytes);
                    Firmware = new FirmwareImage(null, bytes.ToArray());
                    break;
                case FWSourceType.STM_HEX:
                    Firmware = parseIntelHex();
                    break;
                case FWSourceType.CPLD_HEXX:
                    // Each line needs an even digit count on its own; "0A 1B" and "0A1B" both give
                    // 0x0A, 0x1B.
                    Firmware = new FirmwareImage(null, readLines().SelectMany(hexPairs).ToArray());
                    break;
                default:
                    throw new NotSupportedException("Unsupported firmware type: " + _type);
            }
            // An Intel HEX file without data records yields an empty image and false.
            return Firmware.Data.Length > 0;
        }

        /// <summary>
        /// Data, end-of-file, extended segment and extended linear address records; start-address
        /// records are ignored. Gaps between records are filled as erased flash (0xFF).
        /// </summary>
        private FirmwareImage parseIntelHex()
        {
            // Keyed by absolute address, kept sorted for toImage; a later record writing the same
            // address overwrites the byte.
            SortedDictionary<uint, byte> image = new SortedDictionary<uint, byte>();
            uint baseAddress = 0;

            foreach (Line line in readLines())
            {
                if (line.Text.Length == 0)
                    continue;
                if (line.Text[0] != ':')
                    throw line.Error("a record must start with ':'");

                // Record bytes: count, address high, address low, type, data, checksum.
                byte[] record = hexPairs(new Line(line.Number, line.Text.Substring(1))).ToArray();
                // The length test comes first, so record[0] is never read from an empty record.
                if (record.Length < 5 || record.Length != record[0] + 5)
                    throw line.Error("the record's length does not match its byte count");
                // All bytes, checksum included, must sum to 0 mod 256.
                if (record.Aggregate(0, (sum, b) => sum + b) % 256 != 0)
                    throw line.Error("wrong checksum");

                // Take(record[0]) leaves out the trailing checksum.
                byte[] data = record.Skip(4).Take(record[0]).ToArray();
                if ((record[3] == 0x02 || record[3] == 0x04) && data.Length != 2)
                    throw line.Error("an address record holds two bytes");
                switch (record[3])
                {
                    case 0x00:
                        // Base 0x08000000 plus offset 0x0100 gives 0x08000100.
                        uint address = baseAddress + (uint)(record[1] << 8 | record[2]);
                        for (int i = 0; i < data.Length; i++)
                            image[address + (uint)i] = data[i];
                        break;
                    case 0x01:
                        // Lines after the end-of-file record are never read.
                        return toImage(image);
                    case 0x02:
                        // The segment value is multiplied by 16: 0x1000 gives base 0x10000.
                        baseAddress = (uint)(data[0] << 8 | data[1]) << 4;
                        break;
                    case 0x04:
                        // ":020000040800F2" sums to 0x100, passes, and sets base 0x08000000.
                        baseAddress = (uint)(data[0] << 8 | data[1]) << 16;
                        break;
                    case 0x03:
                    case 0x05:
                        break;
                    default:
                        throw line.Error("unknown record type " + record[3]);
                }
            }
            // A file with no end-of-file record still yields its image.
            return toImage(image);
        }

        private static FirmwareImage toImage(SortedDictionary<uint, byte> image)
        {
            if (image.Count == 0)
                return new FirmwareImage(null, new byte[0]);
            uint first = image.Keys.First();
            // Keys 0x100 and 0x103 give four bytes; 0x101 and 0x102 stay 0xFF.
            byte[] data = Enumerable.Repeat((byte)0xFF, (int)(image.Keys.Last() - first + 1)).ToArray();
            foreach (KeyValuePair<uint, byte> cell in image)
                data[cell.Key - first] = cell.Value;
            return new FirmwareImage(first, data);
        }

        private static IEnumerable<byte> hexPairs(Line line)
        {
            // Whitespace is dropped before pairing, so "0 A" reads as 0x0A.
            string digits = new string(line.Text.Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (digits.Length % 2 != 0)
                throw line.Error("an odd number of hex digits");
            for (int i = 0; i < digits.Length; i += 2)
            {
                byte value;
                if (!byte.TryParse(digits.Substring(i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
                    throw line.Error("'" + digits.Substring(i, 2) + "' is not a hex byte");
                yield return value;
            }
        }

        /// <summary>
        /// Lazy, like hexPairs: lines are read, and errors thrown, only while the caller
        /// enumerates.
        /// </summary>
        private IEnumerable<Line> readLines()
        {
            StreamReader reader = new StreamReader(_source);
            string text;
            // Counting starts at 1; trimming lets a record begin after leading spaces.
            for (int number = 1; (text = reader.ReadLine()) != null; number++)
                yield return new Line(number, text.Trim());
        }

        private class Line
        {
            public readonly int Number;
            public readonly string Text;

            public Line(int number, string text)
            {
                Number = number;
                Text = text;
            }

            /// <summary>
            /// Returns rather than throws, so callers write throw line.Error(...).
            /// </summary>
            public FormatException Error(string what)
            {
                return new FormatException("Line " + Number + ": " + what);
            }
        }
    }
}
