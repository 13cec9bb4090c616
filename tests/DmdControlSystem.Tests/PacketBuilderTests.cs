/*
 * Pins PacketBuilder's byte layouts to literal bytes with no device involved. It covers 1024-byte
 * register packets, response parsers that check marker, address and result byte, raw image packets
 * whose padding marks the last one, and the hex helpers.
 */
using System;
using System.Linq;
using DmdControlSystem.Services;
using Xunit;

namespace DmdControlSystem.Tests
{
    public class PacketBuilderTests
    {
        [Fact]
        public void RegisterPackets_HaveMarkerAddressAndLittleEndianData()
        {
            byte[] write = PacketBuilder.BuildWriteRegisterPacket(0x1234, 0x42);
            Assert.Equal(1024, write.Length);
            // Four 'T' marker bytes, address 0x42 at byte 4, a zero at byte 5, then 0x1234 stored
            // low byte first.
            Assert.Equal(new byte[] { 0x54, 0x54, 0x54, 0x54, 0x42, 0x00, 0x34, 0x12 }, write.Take(8));
            // Read packets carry the 'S' marker that SimulatedBoard answers with the register
            // value.
            Assert.Equal(0x53, PacketBuilder.BuildReadRegisterPacket(0, 0x42)[3]);
        }

        [Fact]
        public void Responses_RejectWrongMarkerAddressOrResult()
        {
            // The response layout is marker, address, then the value low byte first.
            Assert.True(PacketBuilder.ParseReadRegisterResponse(new byte[] { 0x53, 0x42, 0x34, 0x12 }, 0x42, out ushort value));
            Assert.Equal(0x1234, value);
            Assert.False(PacketBuilder.ParseReadRegisterResponse(new byte[] { 0x54, 0x42, 0, 0 }, 0x42, out _));
            Assert.False(PacketBuilder.ParseReadRegisterResponse(new byte[] { 0x53, 0x43, 0, 0 }, 0x42, out _));

            Assert.True(PacketBuilder.ParseWriteRegisterResponse(new byte[] { 0x54, 0x42, 0x01 }, 0x42, out _));
            // A write acknowledgment needs result byte 0x01, so 0x00 is rejected.
            Assert.False(PacketBuilder.ParseWriteRegisterResponse(new byte[] { 0x54, 0x42, 0x00 }, 0x42, out _));
            Assert.False(PacketBuilder.ParseWriteRegisterResponse(new byte[] { 0x54, 0x43, 0x01 }, 0x42, out _));
            // A three-byte buffer yields null rather than a response.
            Assert.Null(PacketBuilder.ExtractRegisterResponse(new byte[3]));
        }

        [Fact]
        public void RawImagePacket_PaddingMarksLastPacket()
        {
            byte[] data = { 1, 2, 3, 4, 5, 6 };
            byte[] last = PacketBuilder.BuildStaticImagePacket(data, 0, 6, true);
            Assert.Equal(1, PacketBuilder.CheckPacketType(last));
            // The six data bytes fill bytes 4 to 9, and the 0xAB 0xCD padding directly after them
            // marks the packet as last.
            Assert.Equal(new byte[] { 0xAB, 0xCD }, last.Skip(10).Take(2));
            Assert.True(PacketBuilder.IsLastPacket(last));
            Assert.Equal(data, PacketBuilder.ExtractImageData(last));
            Assert.False(PacketBuilder.IsLastPacket(PacketBuilder.BuildDynamicImagePacket(data, 0, 6, false)));
            // Offset 2 plus length 6 runs past the six-byte array.
            Assert.Throws<ArgumentException>(() => PacketBuilder.BuildDynamicImagePacket(data, 2, 6, false));
            // 1021 bytes is one byte more than a 1020-byte payload, so it needs two packets.
            Assert.Equal(2, PacketBuilder.CalculatePacketCount(1021));
        }

        [Fact]
        public void HexHelpers_ParseAndFormat()
        {
            Assert.Equal(new byte[] { 0xAB, 0xCD }, PacketBuilder.ParseHexString("0xAB CD"));
            // An odd number of digits is padded on the left, so "ABC" becomes 0x0A 0xBC.
            Assert.Equal(new byte[] { 0x0A, 0xBC }, PacketBuilder.ParseHexString("ABC"));
            Assert.Empty(PacketBuilder.ParseHexString(" "));
            Assert.Throws<FormatException>(() => PacketBuilder.ParseHexString("XY"));
            // With a limit of 2, only the first two bytes are shown, followed by an ellipsis.
            Assert.Equal("01 02 ...", PacketBuilder.BytesToHex(new byte[] { 1, 2, 3 }, 2));
        }
    }
}
