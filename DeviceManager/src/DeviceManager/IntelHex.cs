/*
 * Parses Intel HEX text line by line into contiguous memory segments and an entry address. Each
 * record is checked for form and checksum. Data records are appended to a segment that ends
 * exactly at their address, or else start a new segment. Address records change the base added to
 * the offsets of later data records. Finish sorts the segments by address when the end record or
 * the end of the text is reached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DeviceManager
{
    /// <summary>
    /// A firmware image in Intel HEX text: data records (type 00) joined into contiguous segments,
    /// ordered by address, with the extended segment (02) and extended linear (04) address records
    /// applied; end of file (01) stops reading, and the start linear address (05) is the entry point.
    /// </summary>
    public class IntelHex
    {
        private class Segment
        {
            public uint Address;
            public MemoryStream Data = new MemoryStream();
            public uint End { get { return Address + (uint)Data.Length; } }
        }

        private readonly List<Segment> m_segments = new List<Segment>();
        private uint m_startLinearAddress;

        public IntelHex(string hexText)
        {
            uint baseAddress = 0;
            int lineNumber = 0;
            // Splitting on '\n' and trimming each line accepts both LF and CRLF line endings.
            foreach (string rawLine in hexText.Split(new[] { '\n' }, StringSplitOptions.None))
            {
                lineNumber++;
                string line = rawLine.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                // An odd length means ':' followed by whole hex byte pairs; 11 characters is the
                // shortest record, five bytes with no data.
                if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
                {
                    throw new FormatException(string.Format("Line {0} is not an Intel HEX record", lineNumber));
                }

                byte[] record = new byte[(line.Length - 1) / 2];
                byte sum = 0;
                for (int i = 0; i < record.Length; i++)
                {
                    record[i] = byte.Parse(line.Substring(1 + 2 * i, 2), NumberStyles.HexNumber);
                    // sum wraps as a byte, so the bytes of a valid record, checksum included, add
                    // up to 0 modulo 256.
                    sum += record[i];
                }
                int count = record[0];
                // The count data bytes plus the count byte, two address bytes, the type byte and
                // the checksum byte give count + 5.
                if (record.Length != count + 5 || sum != 0)
                {
                    throw new FormatException(string.Format("Line {0}: wrong length or checksum", lineNumber));
                }
                uint offset = (uint)((record[1] << 8) | record[2]);
                byte type = record[3];

                // Any other record type, such as 03, matches no case and is skipped.
                switch (type)
                {
                    case 0x00:
                        AddData(baseAddress + offset, record, 4, count);
                        break;
                    case 0x01:
                        Finish();
                        return;
                    case 0x02:
                        // The segment base is the value times 16, so 0x1000 gives 0x10000; type 04
                        // instead sets the upper 16 bits, so 0x0800 gives 0x08000000.
                        baseAddress = (uint)((record[4] << 8) | record[5]) << 4;
                        break;
                    case 0x04:
                        baseAddress = (uint)((record[4] << 8) | record[5]) << 16;
                        break;
                    case 0x05:
                        m_startLinearAddress = (uint)((record[4] << 24) | (record[5] << 16) | (record[6] << 8) | record[7]);
                        break;
                }
            }
            Finish();
        }

        private void AddData(uint address, byte[] record, int index, int count)
        {
            // A 16-byte record at 0x100 followed by one at 0x110 share one segment; a record that
            // lands before an existing segment starts a new one.
            Segment segment = m_segments.Find(s => s.End == address);
            if (segment == null)
            {
                segment = new Segment { Address = address };
                m_segments.Add(segment);
            }
            segment.Data.Write(record, index, count);
        }

        private void Finish()
        {
            m_segments.Sort((a, b) => a.Address.CompareTo(b.Address));
        }

        public byte[] segmentBytes(int i)
        {
            return m_segments[i].Data.ToArray();
        }

        public uint segmentAddress(int i)
        {
            return m_segments[i].Address;
        }

        public uint startLinearAddress()
        {
            return m_startLinearAddress;
        }
    }
}
