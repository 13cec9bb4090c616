/*
 * Builds and parses the fixed 1024-byte frames exchanged with the device. Image frames start with
 * four repeated header bytes and carry up to 1020 payload bytes, and the frame flagged as last
 * gets a padding pattern after its payload. Register frames carry an address and a little-endian
 * 16-bit word, and their replies are checked for marker and address. The Gray8 builders repack a
 * one-byte-per-pixel image into bit-plane bytes on the fly, so a caller walks the image by stream
 * offset in steps of 1020. Receive-side helpers detect the frame type, find padding and strip
 * headers, and the hex helpers convert bytes for input and display.
 */
using System;

namespace DmdControlSystem.Services
{
    public static class PacketBuilder
    {
        /// <summary>
        /// Every frame built here is exactly this size, and builders allocate a zeroed array of it,
        /// so unused trailing bytes stay zero unless padding is written.
        /// </summary>
        public const int PACKET_SIZE = 1024;

        // 寄存器响应标志
        public const byte REGISTER_SUCCESS = 0x01;
        public const byte REGISTER_FAILURE = 0x00;

        // 数据包头部标志
        public const uint DYNAMIC_IMAGE_HEADER = 0x57575757; // "WWWW"
        public const uint STATIC_IMAGE_HEADER = 0x56565656; // "VVVV"
        public const uint IMAGE_PADDING = 0xABCDEFFA;

        public const uint WRITE_REGISTER_MARKER = 0x54545454; // "TTTT"
        public const uint READ_REGISTER_MARKER = 0x53535353; // "SSSS"

        public const byte REGISTER_MARKER = 0x54; // T (Write)
        public const byte READ_MARKER = 0x53; // S (Read)

        /// <summary>
        /// Padding pattern written after the last frame's payload, and searched for by IsLastPacket
        /// and ExtractImageData.
        /// </summary>
        private static readonly byte[] ImagePaddingBytes = { 0xAB, 0xCD, 0xEF, 0xFA };

        // Gray8 格式常量：4096 宽度，每像素 1 字节
        public const int GRAY8_WIDTH = 4096;
        /// <summary>
        /// One source row of 4096 one-byte pixels becomes 4096 output bytes: eight bit-plane blocks
        /// of 512 bytes, each byte packing eight pixels.
        /// </summary>
        public const int GRAY8_BYTES_PER_ROW = 4096; // 8 位平面 × 512 字节 = 4096 字节
        /// <summary>
        /// Payload room left after the 4-byte header, so callers advance the stream offset by this
        /// much per frame.
        /// </summary>
        public const int GRAY8_PAYLOAD_PER_PACKET = PACKET_SIZE - 4; // 1020 字节

        /// <summary>
        /// Dynamic and static Gray8 frames differ only in the repeated header byte, which matches
        /// DYNAMIC_IMAGE_HEADER or STATIC_IMAGE_HEADER.
        /// </summary>
        public static byte[] BuildDynamicGray8ImagePacket(byte[] imageData, int streamOffset, int length, bool isLastPacket)
        {
            return BuildGray8ImagePacket(0x57, imageData, streamOffset, length, isLastPacket);
        }

        public static byte[] BuildStaticGray8ImagePacket(byte[] imageData, int streamOffset, int length, bool isLastPacket)
        {
            return BuildGray8ImagePacket(0x56, imageData, streamOffset, length, isLastPacket);
        }

        /// <summary>
        /// Produces bytes streamOffset to streamOffset+length-1 of the bit-plane stream straight
        /// from the pixel array, so no fully converted image is held in memory, and each output
        /// byte is computed on its own from its stream position.
        /// </summary>
        private static byte[] BuildGray8ImagePacket(byte headerByte, byte[] imageData, int streamOffset, int length, bool isLastPacket)
        {
            if (imageData == null) throw new ArgumentNullException("imageData");
            // Only whole rows are accepted, so totalRows and the row/column split below are exact.
            if (imageData.Length % GRAY8_BYTES_PER_ROW != 0)
                throw new ArgumentException(string.Format("图像数据长度必须是{0}的整数倍", GRAY8_BYTES_PER_ROW));
            if (length < 0 || length > GRAY8_PAYLOAD_PER_PACKET) throw new ArgumentOutOfRangeException("length");
            // Offsets are checked against imageData.Length because the converted stream has the
            // same length as the pixel array.
            if (streamOffset < 0 || streamOffset + length > imageData.Length) throw new ArgumentOutOfRangeException("streamOffset");

            byte[] packet = new byte[PACKET_SIZE];
            packet[0] = headerByte;
            packet[1] = headerByte;
            packet[2] = headerByte;
            packet[3] = headerByte;

            int totalRows = imageData.Length / GRAY8_BYTES_PER_ROW;

            for (int i = 0; i < length; i++)
            {
                int streamPos = streamOffset + i;
                // Example: streamPos 5000 gives row 1 (5000/4096), posInRow 904, blockIndex 1
                // (904/512) and colInBlock 392, so baseBit is 4096+3136=7232 and the byte packs
                // bit 1 of pixels 7232 through 7239.
                int rowIndex = streamPos / GRAY8_BYTES_PER_ROW;

                if (rowIndex >= totalRows) break;

                int posInRow = streamPos % GRAY8_BYTES_PER_ROW;
                int blockIndex = posInRow / (GRAY8_WIDTH / 8); // 位平面索引 0~7
                int colInBlock = posInRow % (GRAY8_WIDTH / 8); // 0~511

                byte bits = 0;
                int baseBit = rowIndex * GRAY8_BYTES_PER_ROW + colInBlock * 8;
                for (int j = 0; j < 8; j++)
                {
                    // The pixel at baseBit lands in bit 7 and the pixel at baseBit+7 in bit 0, so
                    // the leftmost pixel is the most significant bit.
                    byte srcPixel = imageData[baseBit + (7 - j)];
                    // blockIndex selects which bit of the 8-bit gray value this plane carries: bit
                    // 0 in the first 512-byte block, up to bit 7 in the last.
                    if ((srcPixel & (1 << blockIndex)) != 0)
                        bits |= (byte)(1 << j);
                }

                packet[4 + i] = bits;
            }

            int offset = 4 + length;
            // Only a frame flagged as last gets the padding pattern, and other frames keep zeros
            // after a short payload; a last frame with a full 1020-byte payload gets none, since
            // offset reaches PACKET_SIZE.
            if (isLastPacket && offset < PACKET_SIZE)
                FillPadding(packet, offset);

            return packet;
        }

        /// <summary>
        /// 构建写寄存器数据包
        /// </summary>
        public static byte[] BuildWriteRegisterPacket(ushort registerData, byte registerAddress)
        {
            byte[] packet = new byte[PACKET_SIZE];

            // 包头 4 字节 "TTTT"
            packet[0] = REGISTER_MARKER; // T
            packet[1] = REGISTER_MARKER; // T
            packet[2] = REGISTER_MARKER; // T
            packet[3] = REGISTER_MARKER; // T

            packet[4] = registerAddress;  // 寄存器地址
            packet[5] = 0x00;              // 保留
            packet[6] = (byte)(registerData & 0xFF);        // 低字节
            // Data is little-endian: 0x1234 puts 0x34 in byte 6 and 0x12 in byte 7.
            packet[7] = (byte)(registerData >> 8);           // 高字节

            return packet;
        }

        /// <summary>
        /// 构建读寄存器数据包
        /// </summary>
        public static byte[] BuildReadRegisterPacket(ushort registerData, byte registerAddress)
        {
            byte[] packet = new byte[PACKET_SIZE];

            // 包头 4 字节 "SSSS"
            packet[0] = READ_MARKER; // S
            packet[1] = READ_MARKER; // S
            packet[2] = READ_MARKER; // S
            packet[3] = READ_MARKER; // S

            packet[4] = registerAddress;  // 寄存器地址
            packet[5] = 0x00;              // 保留
            packet[6] = (byte)(registerData & 0xFF);        // 低字节
            packet[7] = (byte)(registerData >> 8);           // 高字节

            return packet;
        }

        /// <summary>
        /// 解析写寄存器响应 (3 字节)
        /// </summary>
        public static bool ParseWriteRegisterResponse(byte[] response, byte expectedAddress, out byte actualAddress)
        {
            actualAddress = 0;

            if (response == null || response.Length < 3)
                return false;

            byte dataMarker = response[0];
            // Assigned before the checks, so a caller can see which address answered even when
            // this returns false.
            actualAddress = response[1];
            byte result = response[2];

            // A reply counts only if it carries the T marker once at index 0, echoes the requested
            // address and has the result byte REGISTER_SUCCESS; any other result value fails.
            if (dataMarker != REGISTER_MARKER || actualAddress != expectedAddress)
                return false;

            return result == REGISTER_SUCCESS;
        }

        /// <summary>
        /// 解析读寄存器响应 (4 字节: S + 地址 + 数据低 + 数据高)
        /// </summary>
        public static bool ParseReadRegisterResponse(byte[] response, byte expectedAddress, out ushort registerData)
        {
            registerData = 0;

            if (response == null || response.Length < 4)
                return false;

            byte dataMarker = response[0];
            byte actualAddress = response[1];
            // Decoded before validation, so on a false return registerData still holds the
            // received bytes; READ_MARKER, addr, 0x34, 0x12 gives 0x1234.
            registerData = (ushort)(response[2] | (response[3] << 8));

            if (dataMarker != READ_MARKER || actualAddress != expectedAddress)
            {
                System.Console.WriteLine(dataMarker == READ_MARKER
                    ? $"地址不匹配: 收到0x{actualAddress:X2}, 期望0x{expectedAddress:X2}"
                    : "");
                return false;
            }

            return true;
        }

        /// <summary>
        /// 从完整响应包中提取寄存器响应部分（前4字节）
        /// </summary>
        public static byte[] ExtractRegisterResponse(byte[] fullPacket)
        {
            // Register replies use only the leading bytes of a frame (the write ACK reads 3, the
            // read reply 4), and a short or null input yields null, which both parsers reject.
            if (fullPacket == null || fullPacket.Length < 4)
                return null;

            byte[] response = new byte[4];
            Array.Copy(fullPacket, 0, response, 0, 4);
            return response;
        }

        // ========== 其他辅助方法 ==========

        /// <summary>
        /// 构建动态图像数据包
        /// </summary>
        public static byte[] BuildDynamicImagePacket(byte[] imageData, int startIndex, int length, bool isLastPacket)
        {
            // These builders copy raw bytes with no bit-plane conversion, unlike the Gray8
            // builders above.
            return BuildImagePacket(0x57, imageData, startIndex, length, isLastPacket);
        }

        /// <summary>
        /// 构建静态图像数据包
        /// </summary>
        public static byte[] BuildStaticImagePacket(byte[] imageData, int startIndex, int length, bool isLastPacket)
        {
            return BuildImagePacket(0x56, imageData, startIndex, length, isLastPacket);
        }

        /// <summary>
        /// 构建图像数据包（通用）
        /// </summary>
        private static byte[] BuildImagePacket(byte headerByte, byte[] imageData,
                                               int startIndex, int length, bool isLastPacket)
        {
            // Unlike the Gray8 path, startIndex must point inside the array, so an empty imageData
            // or a startIndex at the end throws even when length is 0.
            ValidateImageParameters(imageData, startIndex, length);

            byte[] packet = new byte[PACKET_SIZE];

            // 包头 4 字节 "WWWW" 或 "VVVV"
            packet[0] = headerByte;
            packet[1] = headerByte;
            packet[2] = headerByte;
            packet[3] = headerByte;

            // 图像数据
            if (length > 0)
            {
                Array.Copy(imageData, startIndex, packet, 4, length);
            }

            // 结尾填充
            int offset = 4 + length;
            if (isLastPacket && offset < PACKET_SIZE)
            {
                FillPadding(packet, offset);
            }

            return packet;
        }

        /// <summary>
        /// 计算 Gray8 图像需要的包数
        /// </summary>
        public static int CalculateGray8PacketCount(int height)
        {
            // Example: height 1080 gives 4,423,680 bytes, which rounds up to 4337 frames of 1020;
            // the last frame carries 960 bytes followed by 60 bytes of padding.
            int totalBytes = height * GRAY8_BYTES_PER_ROW;
            return (totalBytes + GRAY8_PAYLOAD_PER_PACKET - 1) / GRAY8_PAYLOAD_PER_PACKET;
        }

        /// <summary>
        /// 填充结尾字节 (每4字节一组)
        /// </summary>
        private static void FillPadding(byte[] packet, int offset)
        {
            // Example: offset 964 leaves 60 bytes, which is 15 full groups; offset 1022 leaves 2,
            // so only the first two pattern bytes are written.
            int remainingBytes = PACKET_SIZE - offset;
            int completeGroups = remainingBytes / 4;
            int remainingAfterGroups = remainingBytes % 4;

            // 填充完整的4字节组
            for (int i = 0; i < completeGroups; i++)
            {
                packet[offset] = ImagePaddingBytes[0];
                packet[offset + 1] = ImagePaddingBytes[1];
                packet[offset + 2] = ImagePaddingBytes[2];
                packet[offset + 3] = ImagePaddingBytes[3];
                offset += 4;
            }

            // 填充剩余字节
            for (int i = 0; i < remainingAfterGroups; i++)
            {
                packet[offset + i] = ImagePaddingBytes[i];
            }
        }

        /// <summary>
        /// 验证图像参数
        /// </summary>
        private static void ValidateImageParameters(byte[] imageData, int startIndex, int length)
        {
            if (imageData == null)
                throw new ArgumentNullException("imageData");

            if (startIndex < 0 || startIndex >= imageData.Length)
                throw new ArgumentOutOfRangeException("startIndex");

            if (length < 0 || length > GRAY8_PAYLOAD_PER_PACKET)
                throw new ArgumentOutOfRangeException("length");

            if (startIndex + length > imageData.Length)
                throw new ArgumentException("数据范围超出图像数据边界");
        }

        /// <summary>
        /// 确保包数据为 1024 字节（补齐）
        /// </summary>
        public static byte[] PadPacketTo1024(byte[] data)
        {
            // Data of 1024 bytes or longer is returned as the same array, neither truncated nor
            // copied; shorter data is copied into a zero-filled 1024-byte array.
            if (data.Length >= PACKET_SIZE)
                return data;

            byte[] padded = new byte[PACKET_SIZE];
            Array.Copy(data, 0, padded, 0, data.Length);
            return padded;
        }

        /// <summary>
        /// 计算包含图像数据所需的包数量
        /// </summary>
        public static int CalculatePacketCount(int dataSize)
        {
            // Ceiling division by the 1020-byte payload: 0 gives 0, 1020 gives 1, and 1021 gives
            // 2.
            return (dataSize + GRAY8_PAYLOAD_PER_PACKET - 1) / GRAY8_PAYLOAD_PER_PACKET;
        }

        /// <summary>
        /// 检查包头类型
        /// </summary>
        public static int CheckPacketType(byte[] packet)
        {
            if (packet == null || packet.Length < 4)
                return -1;

            // 检查包头
            if (packet[0] == 0x57 && packet[1] == 0x57 && packet[2] == 0x57 && packet[3] == 0x57)
                return 0; // 动态图像

            if (packet[0] == 0x56 && packet[1] == 0x56 && packet[2] == 0x56 && packet[3] == 0x56)
                return 1; // 静态图像

            return -1;
        }

        /// <summary>
        /// 检查是否是最后一个包
        /// </summary>
        public static bool IsLastPacket(byte[] packet)
        {
            // Needs room for the header plus one full 4-byte pattern.
            if (packet == null || packet.Length < 8)
                return false;

            // Padding starts right after the payload, at any offset, so every byte from offset 4 is
            // checked; payload bytes that match the pattern also read as padding.
            for (int i = 4; i <= packet.Length - 4; i++)
            {
                if (packet[i] == ImagePaddingBytes[0] &&
                    packet[i + 1] == ImagePaddingBytes[1] &&
                    packet[i + 2] == ImagePaddingBytes[2] &&
                    packet[i + 3] == ImagePaddingBytes[3])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 提取图像数据（去除包头和结尾填充）
        /// </summary>
        public static byte[] ExtractImageData(byte[] packet)
        {
            if (packet == null || packet.Length < 4)
                return new byte[0];

            int dataLength = packet.Length - 4;

            if (IsLastPacket(packet))
            {
                for (int i = 4; i <= packet.Length - 4; i++)
                {
                    if (packet[i] == ImagePaddingBytes[0] &&
                        packet[i + 1] == ImagePaddingBytes[1] &&
                        packet[i + 2] == ImagePaddingBytes[2] &&
                        packet[i + 3] == ImagePaddingBytes[3])
                    {
                        // The payload ends where the first full pattern starts, so a last frame
                        // with a 960-byte payload yields 960 bytes.
                        dataLength = i - 4;
                        break;
                    }
                }
            }

            byte[] imageData = new byte[dataLength];
            Array.Copy(packet, 4, imageData, 0, dataLength);
            return imageData;
        }

        /// <summary>
        /// 将十六进制字符串转换为字节数组
        /// </summary>
        public static byte[] ParseHexString(string hexString)
        {
            if (string.IsNullOrWhiteSpace(hexString))
                return new byte[0];

            // Separators and 0x prefixes are stripped, so "0x12, 0x34" and "12:34" both yield two
            // bytes; only the lowercase x prefix is removed.
            hexString = hexString.Replace(" ", "").Replace("0x", "").Replace(",", "").Replace(":", "");

            // An odd length gets a leading zero: "ABC" becomes "0ABC", giving 0x0A and 0xBC.
            if (hexString.Length % 2 != 0)
                hexString = "0" + hexString;

            byte[] result = new byte[hexString.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }
            return result;
        }

        /// <summary>
        /// 将字节数组转换为十六进制字符串
        /// </summary>
        public static string BytesToHex(byte[] bytes, int maxLength = 32)
        {
            if (bytes == null || bytes.Length == 0)
                return "";

            int length = Math.Min(bytes.Length, maxLength);
            // BitConverter yields dash-separated pairs such as 01-0A-FF, and the dashes become
            // spaces.
            string result = BitConverter.ToString(bytes, 0, length).Replace("-", " ");

            // With the default limit, a 40-byte array shows its first 32 bytes followed by the
            // ellipsis marker.
            if (bytes.Length > maxLength)
                result += " ...";

            return result;
        }
    }
}
