namespace Navigator_Server_v._1._0
{
    /// <summary>
    /// CRC-16/MODBUS (полином 0xA001 в отражённой форме, начальное значение 0xFFFF).
    /// В кадре передаётся младшим байтом вперёд: FF A0 A9 CD → 8F D7.
    /// </summary>
    public static class Crc16Modbus
    {
        public static ushort ComputeChecksum(byte[] data, int offset, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        /// <summary> CRC как два байта: { младший, старший }. </summary>
        public static byte[] ComputeChecksumBytes(byte[] data, int offset, int count)
        {
            ushort crc = ComputeChecksum(data, offset, count);
            return new[] { (byte)(crc & 0xFF), (byte)(crc >> 8) };
        }
    }
}
