// Stand-in for the maker's Crc32 library (namespace Crc32): its CRC8 checksum (polynomial 0x07,
// initial value 0, no reflection, no final XOR).
namespace Crc32
{
    public static class CRC8
    {
        public static byte[] ComputeChecksumBytes(byte[] buffer, int offset, int count)
        {
            byte crc = 0;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= buffer[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x80) != 0 ? (byte)((crc << 1) ^ 0x07) : (byte)(crc << 1);
            }
            return new[] { crc };
        }
    }
}
