/*
 * Reads an Intel HEX file into one contiguous image. Each line is parsed and checksum-checked by
 * ParseRecord, which throws FormatException naming the 1-based line. Data bytes are collected by
 * absolute address, using the base set by the latest type 02 or 04 record, until the end-of-file
 * record. The bytes are then laid out from the lowest address to one past the highest, with gaps
 * left at 0xFF. A later byte at the same address overwrites an earlier one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ISP
{
    /// <summary>
    /// A firmware image read from an Intel HEX file: the bytes from the lowest address to the
    /// highest, gaps filled with 0xFF.
    /// </summary>
    public class HexFile
    {
        public HexFile(string fileName)
        {
            Dictionary<uint, byte> bytes = new Dictionary<uint, byte>();
            uint baseAddress = 0;
            string[] lines = File.ReadAllLines(fileName);
            for (int i = 0; i < lines.Length; i++)
            {
                // Trim drops the carriage return of CRLF files; a blank line before the end record
                // throws, as it fails the ':' check.
                byte[] record = ParseRecord(lines[i].Trim(), i + 1);
                uint address = baseAddress + (uint)((record[1] << 8) | record[2]);
                switch (record[3])
                {
                    case 0x00:
                        for (int j = 0; j < record[0]; j++)
                        {
                            // A repeated address overwrites the earlier byte.
                            bytes[address + (uint)j] = record[4 + j];
                        }
                        break;
                    case 0x01:
                        // Ends the loop, so lines after the end-of-file record are never parsed.
                        i = lines.Length;
                        break;
                    case 0x02:
                        // Segment base is the value times 16, e.g. 0x1000 gives 0x10000.
                        baseAddress = (uint)((record[4] << 8) | record[5]) << 4;
                        break;
                    case 0x04:
                        // Linear base is the upper 16 bits, e.g. 0x0001 gives 0x10000; record
                        // types other than 00, 01, 02 and 04 are ignored.
                        baseAddress = (uint)((record[4] << 8) | record[5]) << 16;
                        break;
                }
            }

            StartAddress = uint.MaxValue;
            uint endAddress = 0;
            foreach (uint address in bytes.Keys)
            {
                StartAddress = Math.Min(StartAddress, address);
                // endAddress is exclusive: bytes at 0x800 to 0x803 give StartAddress 0x800 and
                // endAddress 0x804, so Data holds 4 bytes.
                endAddress = Math.Max(endAddress, address + 1);
            }
            // With no data records, StartAddress stays uint.MaxValue and Data is empty.
            Data = new byte[bytes.Count == 0 ? 0 : endAddress - StartAddress];
            for (int i = 0; i < Data.Length; i++)
            {
                Data[i] = 0xFF;
            }
            foreach (KeyValuePair<uint, byte> item in bytes)
            {
                Data[item.Key - StartAddress] = item.Value;
            }
        }

        public uint StartAddress { get; private set; }

        public byte[] Data { get; private set; }

        /// <summary>
        /// A record's bytes: length, address (2), type, data, checksum.
        /// </summary>
        private static byte[] ParseRecord(string line, int lineNumber)
        {
            // Eleven characters is ':' plus five bytes, the smallest record; an even length means
            // an odd count of hex digits.
            if (!line.StartsWith(":") || line.Length < 11 || line.Length % 2 == 0)
            {
                throw new FormatException(String.Format("Line {0} is not an Intel HEX record: {1}", lineNumber, line));
            }

            byte[] record = new byte[(line.Length - 1) / 2];
            byte sum = 0;
            for (int i = 0; i < record.Length; i++)
            {
                if (!byte.TryParse(line.Substring(1 + i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out record[i]))
                {
                    throw new FormatException(String.Format("Line {0} is not hexadecimal: {1}", lineNumber, line));
                }
                // The sum wraps at 256; the record, checksum included, must sum to zero, as
                // ":00000001FF" does (0x01 + 0xFF = 0x100).
                sum += record[i];
            }
            // The five extra bytes are the length, two address bytes, the type and the checksum.
            if (record.Length != record[0] + 5 || sum != 0)
            {
                throw new FormatException(String.Format("Line {0} has a wrong length or checksum: {1}", lineNumber, line));
            }
            return record;
        }
    }
}
