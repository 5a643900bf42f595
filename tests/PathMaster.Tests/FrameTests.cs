/*
 * Round-trips frames through PacketBuilder and checks Crc32. A built frame parses back to its
 * addresses, type and payload with a matching checksum, and one flipped bit breaks the checksum.
 * Oversize payloads are clamped, setters keep the header and checksum valid, and refused input
 * returns -1 without touching the stored frame or type.
 */
using PathMaster;
using Xunit;

namespace PathMaster.Tests
{
    public class FrameTests
    {
        static readonly byte[] Dst = { 1, 2, 3, 4, 5, 6 };
        static readonly byte[] Src = { 0x10, 0x20, 0x30, 0x40, 0x50, 0x60 };

        [Fact]
        public void BuiltFrameParsesBackToItsFields()
        {
            var pb = new PacketBuilder();
            byte[] payload = { 9, 8, 7, 6, 5 };
            // A 5-byte payload still gives a 60-byte frame, so short frames are padded up to that
            // size.
            Assert.Equal(60, pb.Build(Dst, Src, new byte[] { 0xB5, 0x88 }, payload));

            var rx = new PacketBuilder();
            Assert.Equal(60, rx.Parse((byte[])pb.data.Clone()));
            Assert.Equal(Dst, rx.mac_dst_bytes);
            Assert.Equal(Src, rx.mac_src_bytes);
            // Type bytes are read low byte first: {0xB5, 0x88} comes back as 0x88B5, and {1, 0} as
            // 1.
            Assert.Equal(0x88B5, rx.type);
            Assert.Equal(payload, rx.PayloadGetBytes());
            Assert.True(rx.crc32_ok);
            Assert.False(rx.broadcast);

            byte[] bad = (byte[])pb.data.Clone();
            // One flipped bit anywhere in the frame must make the stored checksum fail to match.
            bad[21] ^= 0x01;
            rx.Parse(bad);
            Assert.False(rx.crc32_ok);
        }

        [Fact]
        public void PayloadIsClampedAndSettersKeepTheHeader()
        {
            var pb = new PacketBuilder();
            // A 2000-byte payload is cut to 1498 bytes, giving a 1518-byte frame with 20 bytes
            // that are not payload.
            Assert.Equal(1518, pb.Build(Dst, Src, new byte[] { 1, 0 }, new byte[2000]));
            Assert.Equal(1498, pb.payload_size);

            pb.MacDstSetBroadcast();
            // PayloadSet returns the new payload length. The parse below shows that the broadcast
            // address, the type and a valid checksum survive both setters.
            Assert.Equal(3, pb.PayloadSet(new byte[] { 1, 2, 3 }));
            var rx = new PacketBuilder();
            rx.Parse(pb.data);
            Assert.True(rx.broadcast);
            Assert.Equal(1, rx.type);
            Assert.True(rx.crc32_ok);
        }

        [Fact]
        public void RejectedInputReturnsMinusOneAndChangesNothing()
        {
            var pb = new PacketBuilder();
            pb.Build(Dst, Src, new byte[] { 1, 0 }, new byte[] { 7 });
            byte[] before = (byte[])pb.data.Clone();

            // Each call is refused for a wrong length or range: a 5-byte or 3-byte MAC, a 1-byte
            // type, a type above 16 bits, or a 19-byte buffer.
            Assert.Equal(-1, pb.Build(new byte[5], Src, new byte[] { 1, 0 }, new byte[1]));
            Assert.Equal(-1, pb.Build(Dst, Src, new byte[1], new byte[1]));
            Assert.Equal(-1, pb.MacDstSet(new byte[3]));
            Assert.Equal(-1, pb.MacSrcSet(new byte[3]));
            Assert.Equal(-1, pb.TypeSet(0x10000));
            Assert.Equal(-1, pb.TypeSet(new byte[1]));
            Assert.Equal(-1, pb.Parse(new byte[19]));
            Assert.Equal(before, pb.data);
            Assert.Equal(1, pb.type);
        }

        [Fact]
        public void Crc32IsTheStandardChecksumOfTheFirstLenBytes()
        {
            var crc = new Crc32();
            byte[] check = System.Text.Encoding.ASCII.GetBytes("123456789?");
            // 0xCBF43926 is the standard CRC-32 check value of "123456789". Only the first len
            // bytes count, so the trailing '?' is ignored, and a zero length gives 0.
            Assert.Equal(0xCBF43926u, crc.Hash(check, 9));
            Assert.Equal(0u, crc.Hash(new byte[] { 0x12 }, 0));
        }
    }
}
