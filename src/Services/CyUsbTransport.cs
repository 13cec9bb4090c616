using System;
using CyUSB;

namespace DmdControlSystem.Services
{
    /// <summary>
    /// IUsbTransport over the bulk OUT and IN endpoints of one CyUSB device.
    /// </summary>
    public class CyUsbTransport : IUsbTransport
    {
        private readonly CyUSBDevice _device;
        private readonly CyUSBEndPoint _inEndPoint;
        private readonly CyUSBEndPoint _outEndPoint;

        public CyUsbTransport(CyUSBDevice device, CyUSBEndPoint inEndPoint, CyUSBEndPoint outEndPoint)
        {
            _device = device;
            _inEndPoint = inEndPoint;
            _outEndPoint = outEndPoint;
        }

        public bool IsConnected => _device != null && _inEndPoint != null && _outEndPoint != null;

        public void Write(byte[] buffer)
        {
            int length = buffer.Length;
            if (!_outEndPoint.XferData(ref buffer, ref length) || length != buffer.Length)
                throw new Exception($"USB 写入失败: 已发送 {length}/{buffer.Length} 字节");
        }

        /// <summary>
        /// Returns one reply from the IN endpoint; throws when the transfer fails, which
        /// UsbHardwareDriver also reads as an empty FIFO.
        /// </summary>
        public byte[] Read()
        {
            byte[] buffer = new byte[PacketBuilder.PACKET_SIZE];
            int length = buffer.Length;
            if (!_inEndPoint.XferData(ref buffer, ref length))
                throw new Exception("USB 读取失败: 无响应数据");
            Array.Resize(ref buffer, length);
            return buffer;
        }
    }
}
