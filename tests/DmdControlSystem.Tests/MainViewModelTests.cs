/*
 * Drives MainViewModel through its commands against the simulated board that BoardTestBase
 * attaches. Each test checks log lines, view-model properties, the board's register file and the
 * stored image packets. xUnit creates a new class instance for each test, so every test starts
 * with a fresh view model. Connected runs the connect command, which on success also sends a
 * status refresh.
 */
using System.IO;
using System.Linq;
using CyUSB;
using DmdControlSystem.Models;
using DmdControlSystem.Services;
using DmdControlSystem.ViewModels;
using Xunit;

namespace DmdControlSystem.Tests
{
    public class MainViewModelTests : BoardTestBase
    {
        private readonly MainViewModel _vm = new MainViewModel(new USBDeviceManager());

        private MainViewModel Connected()
        {
            // A successful connect also runs a refresh, so register reads reach the board before
            // the test's own commands.
            _vm.ConnectCommand.Execute(null);
            return _vm;
        }

        private void WriteHex(string addr, string value)
        {
            _vm.RegisterAddressText = addr;
            _vm.RegisterValueText = value;
            _vm.WriteRegisterCommand.Execute(null);
        }

        /// <summary>
        /// Matches by substring, so the timestamp prefix on each line does not affect the match.
        /// </summary>
        private bool Logged(string text) => _vm.LogMessages.Any(line => line.Contains(text));

        [Fact]
        public void Connect_ShowsEndpointsAndLogs()
        {
            Connected();
            Assert.True(_vm.IsConnected);
            Assert.NotNull(_vm.Driver);
            Assert.Equal("0x01 (Bulk)", _vm.OutEndpointText);
            Assert.Equal("0x81 (Bulk)", _vm.InEndpointText);
            Assert.True(Logged("正在扫描 USB 设备...") && Logged("连接成功"));
        }

        [Fact]
        public void Connect_WithoutBoardLogsAndStaysDisconnected()
        {
            // Clears the board that the base constructor attached, so the scan finds no device.
            USBDeviceList.Attached.Clear();
            Connected();
            Assert.False(_vm.IsConnected);
            Assert.True(Logged("未发现任何 USB 设备"));
        }

        [Fact]
        public void CommandBeforeConnecting_LogsNotConnected()
        {
            _vm.RefreshCommand.Execute(null);
            _vm.ModeCommand.Execute(FpgaRegisters.CMD_ABORT);
            // Both commands stop at RunOnDevice's driver check and log one line each.
            Assert.Equal(2, _vm.LogMessages.Count(line => line.Contains("设备未连接")));
        }

        [Fact]
        public void Register_HexWriteReadsBack()
        {
            Connected();
            // The "0x" prefix is stripped and mixed-case digits are accepted, so the register
            // receives 0x1A2B.
            WriteHex("0x41", "1a2B");
            Assert.Equal(0x1A2B, Board.Registers[0x41]);

            // Cleared first, so the assertion shows that the read filled the property.
            _vm.RegisterValueText = "";
            _vm.ReadRegisterCommand.Execute(null);
            Assert.Equal("0x1A2B", _vm.RegisterValueText);
        }

        [Fact]
        public void Register_BadHexIsLoggedNotWritten()
        {
            Connected();
            // Three inputs that fail in three different ways: an empty address, an address above
            // 0xFF, and non-hex characters.
            WriteHex("", "1");
            _vm.RegisterAddressText = "0x100";
            _vm.ReadRegisterCommand.Execute(null);
            WriteHex("zz", "1");

            Assert.Equal(3, _vm.LogMessages.Count(line => line.Contains("无效的十六进制输入")));
            // The refresh during connect only sends reads, which the board does not store, so
            // every register is still zero.
            Assert.All(Board.Registers, value => Assert.Equal(0, value));
        }

        [Fact]
        public void Refresh_LightsNormalErrorAndEventLeds()
        {
            Connected();
            foreach (var (addr, value) in new[] { ("03", "1"), ("0D", "1"), ("F3", "5"), ("00", "5"), ("01", "2") })
                WriteHex(addr, value);
            _vm.RefreshCommand.Execute(null);

            Assert.True(_vm.InitDone && _vm.AuroraHardErr0 && _vm.AuroraSoftErr2);
            // Registers that were never written read as 0, so their LEDs stay off.
            Assert.False(_vm.Running || _vm.Irq || _vm.AuroraUpLane0 || _vm.AuroraHardErr3 || _vm.AuroraSoftErr0);
            Assert.Equal("5.2", _vm.VersionText);
        }

        [Fact]
        public void ModeCommand_WritesOneToItsRegister()
        {
            Connected().ModeCommand.Execute(FpgaRegisters.CMD_STATIC);
            Assert.Equal(1, Board.Registers[FpgaRegisters.CMD_STATIC]);
            Assert.Equal(0, Board.Registers[FpgaRegisters.CMD_DYNAMIC]);
        }

        [Fact]
        public void Apply_WritesPulseAndGeometryRegisters()
        {
            Connected();
            _vm.SelectedPulseSource = PulseSource.External;
            _vm.StartRow = 100;
            _vm.RowCount = 2048;
            _vm.PulseCount = 0x0302;
            _vm.PulseFrequency = 0x0110;
            _vm.SelectedBlkldType = BlkldType.Set;
            // Presetting a nonzero value lets the expected 0 prove that Apply really wrote the
            // register.
            Board.Registers[FpgaRegisters.PULSE_SEL] = 1;
            _vm.ApplyCommand.Execute(null);

            ushort[] r = Board.Registers;
            Assert.Equal(0, r[FpgaRegisters.PULSE_SEL]);
            Assert.Equal(100, r[FpgaRegisters.DMD_START_ROW]);
            Assert.Equal(2, r[FpgaRegisters.DMD_ROW_COUNT]);
            // Each 16-bit value is split low byte first: 0x0302 becomes 0x02 and 0x03, and 0x0110
            // becomes 0x10 and 0x01.
            Assert.Equal(new ushort[] { 0x02, 0x03, 0x10, 0x01 },
                new[] { r[FpgaRegisters.PULSE_CNT_L], r[FpgaRegisters.PULSE_CNT_H], r[FpgaRegisters.PULSE_FREQ_L], r[FpgaRegisters.PULSE_FREQ_H] });
            Assert.Equal(2, r[FpgaRegisters.BLKLD_TYPE]);
        }

        [Fact]
        public void Image_WholeRowsSentDynamicPartialRowRefused()
        {
            Connected();
            string path = Path.GetTempFileName();
            try
            {
                // Two whole rows plus one byte, which LoadImage must refuse.
                File.WriteAllBytes(path, new byte[4096 * 2 + 1]);
                _vm.LoadImage(path);
                _vm.SendDynamicCommand.Execute(null);
                // The refused load left no image, so the send logs the load-first message and
                // transmits nothing.
                Assert.True(Logged("已拒绝") && Logged("请先加载图像"));
                Assert.Empty(Board.ImagePackets);

                byte[] image = new byte[4096 * 2];
                image[4096 + 10] = 0x04; // row 1, pixel 10, bit plane 2: stream byte 4096 + 512 * 2 + 10 / 8, bit 7 - 10 % 8
                File.WriteAllBytes(path, image);
                _vm.LoadImage(path);
                _vm.SendDynamicCommand.Execute(null);

                var packets = Board.ImagePackets;
                Assert.Equal(PacketBuilder.CalculateGray8PacketCount(2), packets.Count);
                Assert.All(packets, p => Assert.Equal(0, PacketBuilder.CheckPacketType(p)));
                // Stream byte 5121 lies in packet 5, whose data begins at stream byte 5100. It
                // sits 21 bytes into the data, after the 4 bytes before it, so at index 25, and
                // bit 5 gives 0x20.
                Assert.Equal(0x20, packets[5][4 + 4096 + 1025 - 5 * 1020]);
                // The single nonzero pixel must produce exactly one nonzero byte in the whole
                // stream.
                Assert.Equal(1, packets.SelectMany(PacketBuilder.ExtractImageData).Count(b => b != 0));
                // FindIndex returns the first packet flagged as last, so this proves that no
                // earlier packet carries the flag.
                Assert.Equal(packets.Count - 1, packets.FindIndex(PacketBuilder.IsLastPacket));
                // 8192 minus eight full 1020-byte payloads leaves 32 bytes for the final packet.
                Assert.Equal(4096 * 2 - 8 * 1020, PacketBuilder.ExtractImageData(packets.Last()).Length);

                _vm.SendStaticCommand.Execute(null);
                // The static send appends to the same packet list, so the list's last packet is
                // now the static one, type 1.
                Assert.Equal(1, PacketBuilder.CheckPacketType(packets.Last()));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
