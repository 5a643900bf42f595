/*
 * Builds a 256-entry lookup table once per instance and uses it to checksum the first len bytes of
 * a buffer.
 */

namespace PathMaster 
{
public class Crc32
{
    uint[] _crc32_table = new uint[256];

    public Crc32()
    {
        for (uint i = 0; i < 256; i++)
        {
            // Each entry starts with its index in the low byte and runs eight shift-and-XOR steps
            // with the reflected polynomial, matching the low-byte-first update in Hash, so the
            // result is the standard CRC-32.
            uint crc = i;
            for (uint j = 8; j > 0; j--)
            {
                if ((crc & 1) != 0)
                    crc = (crc >> 1) ^ 0xEDB88320;
                else
                    crc >>= 1;
            }

            _crc32_table[i] = crc;
        }
    }

    public uint Hash(byte[] s,int len)
    {
        uint crc = 0x00000000;
        crc = ~crc;
        for (uint i = 0; i < len; i++)
        {
            // The register starts as all ones, is indexed by its low byte XOR the input byte, and
            // is inverted on return.
            crc = _crc32_table[(crc ^ s[i]) & 0xFF] ^ ((crc >> 8) & 0x00FFFFFF);
        }

        return ~crc;
    }
}
}
