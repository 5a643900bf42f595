/*
 * Encodes and decodes one frame layout: the destination address at byte 0, the source address at
 * 6, a two-byte type at 12, a two-byte payload length at 14, a four-byte payload checksum at 16
 * and the payload from byte 20. Every multi-byte number is little-endian. Build and Parse fill all
 * public fields and the raw data array together. The single-field setters patch their bytes into
 * data in place, while PayloadSet rebuilds data from whatever field arrays are current. Every
 * method that rejects input returns -1 before changing any field.
 */
using System;
using System.Net.NetworkInformation;

namespace PathMaster
{
    public class PacketBuilder
    {
        private static readonly int _max_size = 1518;
        private static readonly int _min_size = 60;
        private static readonly int _header_size = 20;
        /// <summary>
        /// 1518 - 20 leaves at most 1498 payload bytes, so the largest frame is exactly the maximum
        /// size.
        /// </summary>
        private static readonly int _payload_max_size = _max_size - _header_size;
        private string _error_text = String.Empty;
        private Crc32 _crc32 = new Crc32();

        public int size;
        public int type;
        public int payload_size;
        public bool broadcast;
        public uint crc32;
        /// <summary>
        /// Set true whenever the checksum is computed locally; after Parse it reflects whether the
        /// received checksum matched.
        /// </summary>
        public bool crc32_ok;

        // ####################################################################

        public byte[] mac_dst_bytes = new byte[6];
        public byte[] mac_src_bytes = new byte[6];
        public byte[] type_bytes = new byte[2];
        public byte[] payload_size_bytes = new byte[2];
        public byte[] crc32_bytes = new byte[4];

        /// <summary>
        /// Starts as 40 zero bytes, the payload room in a minimum frame, although payload_size
        /// starts at 0.
        /// </summary>
        public byte[] payload_bytes = new byte[_min_size - _header_size];

        // ####################################################################

        public byte[] data = new byte[_min_size];

        // ####################################################################

        public int
        Build
        (
            byte[] mac_dst,
            byte[] mac_src,
            byte[] packet_type,
            byte[] payload
        )
        {
            // Every check happens before any assignment, so a rejected call leaves the previous
            // frame intact.
            if (mac_dst.Length < 6)
            {
                _error_text = "Destination MAC address value is too short";
                return -1;
            }

            if (mac_src.Length < 6)
            {
                _error_text = "Source MAC address value is too short";
                return -1;
            }

            if (packet_type.Length < 2)
            {
                _error_text = "Packet type value is too short";
                return -1;
            }

            // Only the first 6, 6 and 2 bytes are kept; longer inputs are truncated silently. The
            // range slices are fresh arrays, so later changes to the caller's arrays do not reach
            // this object.
            mac_dst_bytes = mac_dst[0..6];
            mac_src_bytes = mac_src[0..6];
            type_bytes = packet_type[0..2];

            // ############################################################

            payload_size = (payload.Length > _payload_max_size)
                ? _payload_max_size : payload.Length;

            payload_size_bytes[0] = (byte) (payload_size & 0xFF);
            payload_size_bytes[1] = (byte) ((payload_size >> 8) & 0xFF);

            // For example, a 2000-byte payload is cut to 1498 bytes, giving size 1518.
            payload_bytes = payload[0..payload_size];

            size = _header_size + payload_size;

            // For example, a 10-byte payload gives 30, which is raised to 60. The new data array
            // is zero-filled, so bytes 30 to 59 become zero padding that the stored length and
            // checksum do not cover.
            if (size < _min_size)
            {
                size = _min_size;
            }

            // ############################################################

            type = (packet_type[0] + (packet_type[1] << 8));

            // The checksum covers only the payload_size bytes, never the header or the padding.
            UInt32 crc = _crc32.Hash(payload_bytes, payload_size);
            crc32_bytes[0] = (byte) ((crc >> 0) & 0xFF);
            crc32_bytes[1] = (byte) ((crc >> 8) & 0xFF);
            crc32_bytes[2] = (byte) ((crc >> 16) & 0xFF);
            crc32_bytes[3] = (byte) ((crc >> 24) & 0xFF);

            crc32_ok = true;

            // ############################################################

            if ((mac_dst_bytes[0] == 255) &&
                (mac_dst_bytes[1] == 255) &&
                (mac_dst_bytes[2] == 255) &&
                (mac_dst_bytes[3] == 255) &&
                (mac_dst_bytes[4] == 255) &&
                (mac_dst_bytes[5] == 255))
            {
                broadcast = true;
            }
            else
            {
                broadcast = false;
            }

            // ############################################################

            data = new byte[size];

            mac_dst_bytes.CopyTo(data, 0);
            mac_src_bytes.CopyTo(data, 6);
            type_bytes.CopyTo(data, 12);
            payload_size_bytes.CopyTo(data, 14);
            crc32_bytes.CopyTo(data, 16);
            payload_bytes.CopyTo(data, 20);

            // ############################################################

            return size;
        }

        public int
        Parse(byte[] packet)
        {
            UInt32 crc;

            // Only the 20-byte header is required here; frames shorter than the 60-byte minimum
            // are still accepted.
            if (packet.Length < _header_size)
            {
                _error_text = "Packet is too short";
                return -1;
            }

            // Bytes beyond 1518 are dropped, so a longer packet parses as if it ended there.
            size = Math.Min(packet.Length, _max_size);

            data = packet[0..size];

            // ############################################################

            mac_dst_bytes = data[0..6];

            if ((mac_dst_bytes[0] == 255) && // 0xFF
                (mac_dst_bytes[1] == 255) && // 0xFF
                (mac_dst_bytes[2] == 255) && // 0xFF
                (mac_dst_bytes[3] == 255) && // 0xFF
                (mac_dst_bytes[4] == 255) && // 0xFF
                (mac_dst_bytes[5] == 255))   // 0xFF
            {
                broadcast = true;
            }
            else
            {
                broadcast = false;
            }

            // ############################################################

            mac_src_bytes = data[6..12];

            type_bytes = data[12..14];
            type = (type_bytes[0] + (type_bytes[1] << 8));

            payload_size_bytes = data[14..16];
            payload_size = (payload_size_bytes[0] + (payload_size_bytes[1] << 8));

            // The declared length is trusted only up to the bytes actually present. For example, a
            // 100-byte packet declaring 5000 yields an 80-byte payload; a 60-byte padded frame
            // declaring 10 yields bytes 20 to 29, ignoring the padding.
            if (payload_size > size - _header_size)
            {
                payload_size = size - _header_size;
            }

            payload_bytes = data[_header_size..(_header_size + payload_size)];

            // ############################################################

            crc32_bytes = data[16..20];

            // Reassembles the checksum little-endian, the reverse of the byte split in Build.
            crc = (uint) ((((uint) crc32_bytes[0] +
                            ((uint) crc32_bytes[1] << 8)) +
                            ((uint) crc32_bytes[2] << 16)) +
                            ((uint) crc32_bytes[3] << 24));

            crc32 = crc;

            UInt32 crc2 = _crc32.Hash(payload_bytes, payload_size);
            // Recomputed over the possibly clamped payload, so a clamped length normally shows up
            // as a mismatch.
            crc32_ok = (crc == crc2);


            return size;
        }

        public int
        MacDstSetBroadcast()
        {
            // Overwrites the existing array in place. This only touches this object's own copy,
            // because Build, Parse and MacDstSet store sliced copies.
            mac_dst_bytes[0] = 255; // 0xFF
            mac_dst_bytes[1] = 255; // 0xFF
            mac_dst_bytes[2] = 255; // 0xFF
            mac_dst_bytes[3] = 255; // 0xFF
            mac_dst_bytes[4] = 255; // 0xFF
            mac_dst_bytes[5] = 255; // 0xFF

            mac_dst_bytes.CopyTo(data, 0);

            broadcast = true;

            // Always returns 6.
            return mac_dst_bytes.Length;
        }

        public int
        MacDstSet(byte[] mac)
        {
            if (mac.Length < 6)
            {
                _error_text = "Destination MAC address value is too short";
                return -1;
            }

            mac_dst_bytes = mac[0..6];

            mac_dst_bytes.CopyTo(data, 0);

            if ((mac_dst_bytes[0] == 255) && // 0xFF
                (mac_dst_bytes[1] == 255) && // 0xFF
                (mac_dst_bytes[2] == 255) && // 0xFF
                (mac_dst_bytes[3] == 255) && // 0xFF
                (mac_dst_bytes[4] == 255) && // 0xFF
                (mac_dst_bytes[5] == 255))   // 0xFF
            {
                broadcast = true;
            }
            else
            {
                broadcast = false;
            }

            // Returns the caller's array length, not 6; an 8-byte input is accepted and returns 8.
            return mac.Length;
        }

        public int
        MacDstSet(string mac)
        {
            // PhysicalAddress.Parse throws on a malformed string instead of giving -1.
            return MacDstSet(PhysicalAddress.Parse(mac).GetAddressBytes());
        }

        public int
        MacDstSet(PhysicalAddress mac)
        {
            return MacDstSet(mac.GetAddressBytes());
        }

        public string
        MacDstGetStr()
        {
            // Produces hyphen-separated upper-case hex pairs, for example FF-FF-FF-FF-FF-FF.
            return BitConverter.ToString(mac_dst_bytes);
        }

        public PhysicalAddress
        MacDstGetPhy()
        {
            return new PhysicalAddress(mac_dst_bytes);
        }

        public int
        MacSrcSet(byte[] mac)
        {
            if (mac.Length < 6)
            {
                _error_text = "Source MAC address value is too short";
                return -1;
            }

            mac_src_bytes = mac[0..6];

            mac_src_bytes.CopyTo(data, 6);

            // Unlike MacDstSet, this leaves broadcast untouched.
            return mac.Length;
        }

        public int
        MacSrcSet(string mac)
        {
            return MacSrcSet(PhysicalAddress.Parse(mac).GetAddressBytes());
        }

        public int
        MacSrcSet(PhysicalAddress mac)
        {
            return MacSrcSet(mac.GetAddressBytes());
        }

        public string
        MacSrcGetStr()
        {
            return BitConverter.ToString(mac_src_bytes);
        }

        public PhysicalAddress
        MacSrcGetPhy()
        {
            return new PhysicalAddress(mac_src_bytes);
        }

        public int
        TypeSet(byte[] packet_type)
        {
            if (packet_type.Length < 2)
            {
                _error_text = "Packet type value is too short";
                return -1;
            }

            type_bytes = packet_type[0..2];

            // For example, bytes {0x00, 0x08} give 0x0800, or 2048. A valid type is never
            // negative, so -1 stays distinguishable as the error result.
            type = (type_bytes[0] + (type_bytes[1] << 8));

            type_bytes.CopyTo(data, 12);

            return type;
        }

        public int
        TypeSet(int packet_type)
        {
            // The range check ensures both bytes hold the whole value; 0x88B5 is stored as B5 then
            // 88.
            if ((packet_type < 0) || (packet_type > 0xFFFF))
            {
                _error_text = "Packet type value is out of range 0..65535";
                return -1;
            }

            type = packet_type;

            type_bytes[0] = (byte) (type & 0xFF);
            type_bytes[1] = (byte) ((type >> 8) & 0xFF);

            type_bytes.CopyTo(data, 12);

            return type;
        }

        public int
        PayloadSet(byte[] payload)
        {
            payload_size = Math.Min(payload.Length, _payload_max_size);

            payload_size_bytes[0] = (byte) (payload_size & 0xFF);
            payload_size_bytes[1] = (byte) ((payload_size >> 8) & 0xFF);

            payload_bytes = payload[0..payload_size];

            // Same clamping and 60-byte padding as Build, so data may change length here.
            size = Math.Max(_header_size + payload_size, _min_size);

            // ############################################################

            UInt32 crc = _crc32.Hash(payload_bytes, payload_size);
            crc32_bytes[0] = (byte) ((crc >> 0) & 0xFF);
            crc32_bytes[1] = (byte) ((crc >> 8) & 0xFF);
            crc32_bytes[2] = (byte) ((crc >> 16) & 0xFF);
            crc32_bytes[3] = (byte) ((crc >> 24) & 0xFF);

            crc32_ok = true;

            // ############################################################

            data = new byte[size];

            // The header bytes come from the current field arrays, so addresses and type set
            // earlier survive a payload change.
            mac_dst_bytes.CopyTo(data, 0);
            mac_src_bytes.CopyTo(data, 6);
            type_bytes.CopyTo(data, 12);
            payload_size_bytes.CopyTo(data, 14);
            crc32_bytes.CopyTo(data, 16);
            payload_bytes.CopyTo(data, 20);

            // ############################################################

            return payload_size;
        }

        public int
        PayloadSet(string payload)
        {
            // ASCII encoding replaces characters outside 0 to 127 with '?' before the checksum is
            // taken.
            return PayloadSet(System.Text.Encoding.ASCII.GetBytes(payload));
        }

        public string
        PayloadGetStr()
        {
            // Bytes above 0x7F decode as '?', so a non-ASCII payload does not round-trip.
            return System.Text.Encoding.ASCII.GetString(payload_bytes);
        }

        public byte[]
        PayloadGetBytes()
        {
            // Returns the internal array itself; writing to it changes payload_bytes but not data
            // or the stored checksum.
            return payload_bytes;
        }

    }
}
