/*
 * Opens the first device listed by the CyUSB library and turns it into a register driver. It picks
 * one IN and one OUT endpoint, wraps them in a CyUsbTransport and a UsbHardwareDriver, and reports
 * the outcome in a ConnectionResult. Progress goes out through the LogMessage event. Failures,
 * including exceptions, come back as IsSuccess false with a message rather than as a throw, so
 * callers must check IsSuccess before using Driver.
 */
using System;
using CyUSB;
using DmdControlSystem.ViewModels;

namespace DmdControlSystem.Services
{
    public class USBDeviceManager
    {
        /// <summary>
        /// Replaced with a fresh scan on every AutoConnectDevice call.
        /// </summary>
        private USBDeviceList usbDevices;

        // 日志事件 - 提供给 ViewModel 订阅
        public event EventHandler<string> LogMessage;

        public USBDeviceManager()
        {
        }

        // 同步连接，返回 ConnectionResult
        public ConnectionResult AutoConnectDevice()
        {
            ConnectionResult result = new ConnectionResult { IsSuccess = false };
            try
            {
                Log("正在扫描 USB 设备...");
                usbDevices = new USBDeviceList(CyConst.DEVICES_CYUSB);
                if (usbDevices == null || usbDevices.Count == 0)
                {
                    result.Message = "未发现任何 USB 设备";
                    return result;
                }

                // Only the first listed device is used; if it is not a CyUSBDevice, the cast
                // yields null and the next line's access throws, which the catch turns into an
                // error message.
                CyUSBDevice myUsbDevice = usbDevices[0] as CyUSBDevice;
                Log("找到设备: " + myUsbDevice.FriendlyName);

                // 自动探测 OUT/IN 端点
                // 逻辑：跳过控制端点后，每个方向优先取第一个批量端点，没有则取第一个端点
                CyUSBEndPoint inEndPoint = null;
                CyUSBEndPoint outEndPoint = null;

                foreach (CyUSBEndPoint ept in myUsbDevice.EndPoints)
                {
                    if (ept.Address == 0) continue; // Skip control endpoint

                    // 获取端点类型（低2位）
                    int attr = ept.Attributes & 0x03;

                    // 如果是希望的批量传输 (Bulk, bit 1:0 = 10b)
                    if (ept.bIn)
                    {
                        // Takes the first IN endpoint of any type until a bulk one is found, which
                        // replaces it.
                        if (attr == 2 && (inEndPoint == null || (inEndPoint.Attributes & 0x03) != 2)) inEndPoint = ept;
                        else if (inEndPoint == null) inEndPoint = ept;
                    }
                    else
                    {
                        // OUT follows the same bulk-first rule as IN.
                        if (attr == 2 && (outEndPoint == null || (outEndPoint.Attributes & 0x03) != 2)) outEndPoint = ept;
                        else if (outEndPoint == null) outEndPoint = ept;
                    }
                }

                // Both directions are required, so a device whose non-control endpoints all point
                // one way fails here.
                if (inEndPoint == null || outEndPoint == null)
                {
                    result.Message = "设备端点配置不完整";
                    return result;
                }

                // 创建传输层
                CyUsbTransport transport = new CyUsbTransport(myUsbDevice, inEndPoint, outEndPoint);
                UsbHardwareDriver driver = new UsbHardwareDriver(transport);

                result.IsSuccess = true;
                result.Driver = driver;
                // Example: a bulk OUT endpoint at address 0x02 is described as "0x02 (Bulk)".
                result.OutEndpointDesc = $"0x{outEndPoint.Address:X2} ({GetEpType(outEndPoint.Attributes)})";
                result.InEndpointDesc = $"0x{inEndPoint.Address:X2} ({GetEpType(inEndPoint.Attributes)})";
                result.Message = "连接成功";
                return result;
            }
            catch (Exception ex)
            {
                result.Message = $"自动连接出错: {ex.Message}";
                return result;
            }
        }

        private string GetEpType(byte attributes)
        {
            // Only bulk and interrupt are named; control and isochronous types fall through to
            // Unknown.
            switch (attributes & 0x03)
            {
                case 2: return "Bulk";
                case 3: return "Interrupt";
                default: return "Unknown";
            }
        }

        // 日志输出方法
        private void Log(string message)
        {
            // With no subscribers, the message is dropped.
            LogMessage?.Invoke(this, message);
        }
    }
}
