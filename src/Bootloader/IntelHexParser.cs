/*
 * Reads Intel HEX text into a sparse map from address to byte, then cuts that map into fixed-size
 * pages ready for writing. ParseText checks each record's checksum and carries segment and linear
 * base addresses across records. It keeps only bytes below EvtadorBootProtocol.AppEnd.
 * EnumeratePages reads the same static AppEnd and, by default, its PageSize, so both results
 * depend on the profile currently applied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Navigator_Server_v._1._0.Bootloader
{
    public sealed class FlashImage
    {
        /// <summary>
        /// Keyed by absolute address; a later record for the same address overwrites the earlier
        /// byte.
        /// </summary>
        public SortedDictionary<uint, byte> Bytes { get; } = new();

        public System.Collections.Generic.IEnumerable<(uint Addr, byte[] Page)> EnumeratePages(int? pageSize = null)
        {
            if (Bytes.Count == 0)
                yield break;

            int ps = pageSize ?? EvtadorBootProtocol.PageSize;
            uint minAddr = Bytes.Keys.Min();
            uint maxAddr = Bytes.Keys.Max();
            // Both bounds are rounded down to a page start. With 256-byte pages, bytes at
            // 0x0105..0x0320 give pages 0x0100, 0x0200 and 0x0300. Gaps stay 0xFF, and a page
            // holding no image byte is skipped.
            uint start = minAddr - minAddr % (uint)ps;
            uint end = maxAddr - maxAddr % (uint)ps;

            for (uint addr = start; addr <= end; addr += (uint)ps)
            {
                if (addr >= EvtadorBootProtocol.AppEnd)
                    yield break;

                var page = new byte[ps];
                Array.Fill(page, (byte)0xFF);
                bool any = false;
                for (int i = 0; i < ps; i++)
                {
                    uint a = addr + (uint)i;
                    if (Bytes.TryGetValue(a, out var b))
                    {
                        page[i] = b;
                        any = true;
                    }
                }

                if (any)
                    yield return (addr, page);
            }
        }
    }

    public static class IntelHexParser
    {
        public static FlashImage ParseText(string text)
        {
            var image = new FlashImage();
            uint extLinear = 0;
            uint extSegment = 0;

            foreach (var raw in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
            {
                string line = raw.Trim();
                if (line.Length < 11 || line[0] != ':')
                    continue;

                byte len = Convert.ToByte(line.Substring(1, 2), 16);
                ushort addr = Convert.ToUInt16(line.Substring(3, 4), 16);
                byte type = Convert.ToByte(line.Substring(7, 2), 16);

                var data = new byte[len];
                // All record bytes, checksum included, must sum to zero modulo 256. For example,
                // length 0x02, address 0x0000, type 0x04 and data 00 01 sum to 0x07, so the file's
                // checksum byte must be 0xF9.
                int sum = len + (addr >> 8) + (addr & 0xFF) + type;
                for (int i = 0; i < len; i++)
                {
                    data[i] = Convert.ToByte(line.Substring(9 + i * 2, 2), 16);
                    sum += data[i];
                }

                byte fileChk = Convert.ToByte(line.Substring(9 + len * 2, 2), 16);
                if (((sum + fileChk) & 0xFF) != 0)
                    throw new InvalidDataException("Bad Intel HEX checksum: " + line);

                // Type 00 stores data at base plus address and drops bytes at or above AppEnd.
                // Type 01 ends parsing at once. Type 02 sets a segment base shifted left 4 (data
                // 1000 gives 0x10000). Type 04 sets a linear base shifted left 16 (data 0001 gives
                // 0x10000). Other types are ignored.
                switch (type)
                {
                    case 0x00:
                        for (int i = 0; i < len; i++)
                        {
                            uint abs = extLinear + extSegment + addr + (uint)i;
                            if (abs < EvtadorBootProtocol.AppEnd)
                                image.Bytes[abs] = data[i];
                        }
                        break;
                    case 0x01:
                        return image;
                    case 0x02:
                        extSegment = (uint)(((data[0] << 8) | data[1]) << 4);
                        break;
                    case 0x04:
                        extLinear = (uint)(((data[0] << 8) | data[1]) << 16);
                        break;
                }
            }

            return image;
        }
    }
}
