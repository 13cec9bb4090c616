/*
 * Tests USBDeviceManager's endpoint search and UsbHardwareDriver's register traffic against the
 * simulated board. This includes recovery when replies waiting on the IN endpoint no longer match
 * the request. The Connect helper builds a fresh manager on each call and can capture its log
 * messages.
 */
using System;
using System.Collections.Generic;
using CyUSB;
using DmdControlSystem.Services;
using DmdControlSystem.ViewModels;
using Xunit;

namespace DmdControlSystem.Tests
{
    public class UsbDriverTests : BoardTestBase
    {
        private static ConnectionResult Connect(List<string> log = null)
        {
            var manager = new USBDeviceManager();
            if (log != null) manager.LogMessage += (s, m) => log.Add(m);
            return manager.AutoConnectDevice();
        }

        [Fact]
        public void Connect_FindsBulkEndpointsAndLogs()
        {
            var log = new List<string>();
            ConnectionResult result = Connect(log);

            Assert.True(result.IsSuccess);
            Assert.NotNull(result.Driver);
            Assert.Equal("0x01 (Bulk)", result.OutEndpointDesc);
            Assert.Equal("0x81 (Bulk)", result.InEndpointDesc);
            // Exactly these two messages, in this order; a successful connect adds nothing more to
            // the log.
            Assert.Equal(new[] { "正在扫描 USB 设备...", "找到设备: " + Board.Device.FriendlyName }, log);
        }

        [Fact]
        public void Connect_FailsWithoutBoardOrEndpoint()
        {
            USBDeviceList.Attached.Clear();
            Assert.Equal("未发现任何 USB 设备", Connect().Message);

            // The device is found but has no IN endpoint, so connecting fails with the
            // incomplete-endpoint message.
            USBDeviceList.Attached.Add(new CyUSBDevice("无 IN 端点",
                new CyUSBEndPoint(0x00, 0x00, Board), new CyUSBEndPoint(0x01, 0x02, Board)));
            ConnectionResult result = Connect();
            Assert.False(result.IsSuccess);
            Assert.Equal("设备端点配置不完整", result.Message);
        }

        [Fact]
        public void Register_WrittenValueReadsBack()
        {
            IHardwareDriver driver = Connect().Driver;
            driver.Write(0x41, 0xBEEF);
            Assert.Equal(0xBEEF, driver.Read(0x41));
        }

        [Fact]
        public void Read_SkipsStaleReplyAhead()
        {
            IHardwareDriver driver = Connect().Driver;
            Board.Registers[0x03] = 1;
            Board.Registers[0x05] = 7;
            // WriteStream sends the read request without taking its reply, leaving a stale reply
            // for 0x05 queued first.
            driver.WriteStream(PacketBuilder.BuildReadRegisterPacket(0, 0x05));

            // The driver skips the mismatched reply and returns the value of 0x03.
            Assert.Equal(1, driver.Read(0x03));
        }

        [Fact]
        public void Write_ThrowsOnThreeStaleRepliesThenPurges()
        {
            CyUSBEndPoint[] eps = Board.Device.EndPoints;
            // SimulatedBoard orders its endpoints control, OUT, IN, and the constructor takes IN
            // before OUT.
            var transport = new CyUsbTransport(Board.Device, eps[2], eps[1]);
            var driver = new UsbHardwareDriver(transport);
            for (int i = 0; i < 3; i++)
                driver.WriteStream(PacketBuilder.BuildReadRegisterPacket(0, 0x05));

            // Three stale replies queued ahead of the acknowledgment make the write throw with the
            // FIFO misalignment message.
            var ex = Assert.Throws<Exception>(() => driver.Write(0x41, 9));
            Assert.Contains("FIFO错位", ex.Message);
            // After the throw nothing is left queued, so a bare Read gets no reply and throws.
            Assert.Throws<Exception>(() => transport.Read()); // purged: nothing left queued
            // Reading 9 back shows that the write reached the board even though the call threw.
            Assert.Equal(9, driver.Read(0x41));
        }
    }
}
