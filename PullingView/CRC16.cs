namespace PullingView
{
    /// <summary>
    /// CRC-16 (polynomial 0x8005 reflected, initial value 0xFFFF, as in Modbus RTU).
    /// </summary>
    public static class CRC16
    {
        public static ushort ComputeChecksum(byte[] bytes, int offset, int count)
        {
            ushort crc = 0xFFFF;
            for (var i = offset; i < offset + count; i++)
            {
                crc ^= bytes[i];
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }

            return crc;
        }
    }
}
