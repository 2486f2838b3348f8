/*
 * Builds bootloader frames: each starts with 0xFF, a device address and a command byte, then
 * optional fields and a two-byte CRC added by AppendCrc. PageSize and AppEnd are static settings
 * that the hex parser and the page enumerator also read. ApplyProfile should therefore run before
 * parsing or building write frames, because BuildWritePart rejects a page of the wrong length.
 */
using System;

namespace Navigator_Server_v._1._0.Bootloader
{
    /// <summary>
    /// Формирование кадров для EVTADOR_Boot по протоколу инвертированных байтов.
    /// </summary>
    public static class EvtadorBootProtocol
    {
        public const byte CmdIdentify = 0xB0;
        public const byte CmdReadPage = 0xB2;
        public const byte CmdGoApp = 0xB3;
        public const byte CmdEraseApp = 0xB4;
        public const byte CmdWritePart = 0xB5;

        public const byte AckOk = 0xD1;
        public const byte AckErr = 0xD0;

        public const int PartSize = 32;
        public static int PageSize { get; set; } = 256;
        public static uint AppEnd { get; set; } = 122880;
        /// <summary>
        /// Number of 32-byte parts per page, e.g. 256 / 32 = 8, or 64 / 32 = 2 for a 64-byte page;
        /// BuildWritePart uses it to bound the part index.
        /// </summary>
        public static int PartCount => PageSize / PartSize;

        public static void ApplyProfile(McuProfile p)
        {
            PageSize = p.PageSize;
            AppEnd = p.AppEnd;
        }

        public static byte[] AppendCrc(byte[] payload)
        {
            ushort crc = Crc16Modbus.ComputeChecksum(payload, 0, payload.Length);
            byte[] outBuf = new byte[payload.Length + 2];
            Buffer.BlockCopy(payload, 0, outBuf, 0, payload.Length);
            // The CRC is stored low byte first, so a CRC of 0x1234 ends the frame with 0x34, 0x12.
            outBuf[^2] = (byte)(crc & 0xFF);
            outBuf[^1] = (byte)(crc >> 8);
            return outBuf;
        }

        public static byte[] BuildSimpleCrc(byte address, byte cmd) =>
            AppendCrc(new byte[] { 0xFF, address, cmd });

        /// <summary>Ethernet-кадр для перехода в boot.</summary>
        public static byte[] BuildWashEthernetJumpBoot(byte controllerId) =>
            AppendCrc(new byte[] { 0xFF, controllerId, 0xA9, 0xCD });

        public static byte[] BuildWritePart(byte address, uint flashAddr, byte part, byte[] page)
        {
            if (page.Length != PageSize)
                throw new ArgumentException($"Page must be {PageSize} bytes");
            if (part >= PartCount)
                throw new ArgumentOutOfRangeException(nameof(part));

            // Seven header bytes plus one 32-byte part give 39 bytes, or 41 with the CRC. The
            // flash address is sent as three bytes, high first, so any bits above 24 are dropped:
            // 0x01E000 becomes 01 E0 00. Part 3 copies page bytes 96 to 127.
            byte[] payload = new byte[4 + 3 + PartSize];
            payload[0] = 0xFF;
            payload[1] = address;
            payload[2] = CmdWritePart;
            payload[3] = (byte)((flashAddr >> 16) & 0xFF);
            payload[4] = (byte)((flashAddr >> 8) & 0xFF);
            payload[5] = (byte)(flashAddr & 0xFF);
            payload[6] = part;
            Buffer.BlockCopy(page, part * PartSize, payload, 7, PartSize);
            return AppendCrc(payload);
        }

        public static byte[] BuildReadPage(byte address, uint flashAddr)
        {
            return AppendCrc(new byte[]
            {
                0xFF,
                address,
                CmdReadPage,
                (byte)((flashAddr >> 16) & 0xFF),
                (byte)((flashAddr >> 8) & 0xFF),
                (byte)(flashAddr & 0xFF),
            });
        }
    }
}
