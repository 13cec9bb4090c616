/*
 * Implements register access and stream sending over an IUsbTransport, using PacketBuilder frames.
 * Each register call sends a request and then reads reply frames from the same IN channel until
 * one carries the expected address, so each reply must be consumed before the next request or
 * later reads pick up stale frames. Up to three frames are read per request. A failed write ACK
 * also drains up to three more frames before the error is thrown, and stream data is sent without
 * reading any reply.
 */
using System;
using System.Diagnostics;

namespace DmdControlSystem.Services
{
    /// <summary>
    /// USB 硬件驱动层
    /// 职责：协议交互（4字节头+地址+保留字节+2字节数据）+ 数据发送
    /// </summary>
    public class UsbHardwareDriver : IHardwareDriver
    {
        /// <summary>
        /// Every request and reply goes through this one transport, and replies are matched only by
        /// order and echoed address.
        /// </summary>
        private readonly IUsbTransport _usbTransport;

        // FIFO残留清理常量
        private const int FIFO_PURGE_MAX_RETRY = 3;            // FIFO残留清理最大重试次数
        private const int FIFO_PURGE_READ_TIMEOUT_MS = 100;    // 清理残留时的单次读取超时（毫秒）

        public UsbHardwareDriver(IUsbTransport transport)
        {
            _usbTransport = transport;
        }

        // ==========================================
        // IHardwareDriver 接口实现 (Core)
        // ==========================================

        /// <summary>
        /// 写寄存器
        /// </summary>
        public void Write(byte addr, ushort data)
        {
            // 构建写寄存器数据包
            byte[] writePacket = PacketBuilder.BuildWriteRegisterPacket(data, addr);

            // 发送写寄存器数据包
            _usbTransport.Write(writePacket);

            // 读取并验证响应帧 — 写操作必须验证ACK，否则后续读操作会拿到残留帧导致FIFO错位
            try
            {
                // The result is discarded because the ACK carries no data; a frame that fails to
                // parse is retried inside the helper rather than returned.
                _ = ReadAndValidateResponse(addr, isWriteAck: true);
            }
            catch (Exception ex)
            {
                // 写ACK失败说明FIFO可能已错位，主动清理残留帧
                PurgeInFifo();
                // The original exception is not kept as InnerException; only its message is folded
                // into the new one.
                throw new Exception($"写入寄存器 0x{addr:X2} 后读取ACK失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 读寄存器
        /// </summary>
        public ushort Read(byte addr)
        {
            // 构建读寄存器请求包（数据字为0）
            byte[] readPacket = PacketBuilder.BuildReadRegisterPacket(0x0000, addr);

            // 发送读寄存器请求
            _usbTransport.Write(readPacket);

            // 读取并验证响应帧
            return ReadAndValidateResponse(addr, isWriteAck: false);
        }

        /// <summary>
        /// 发送原始数据流（图像帧）
        /// </summary>
        public void WriteStream(byte[] buffer)
        {
            if (!_usbTransport.IsConnected)
                throw new InvalidOperationException("USB 设备未连接");

            // Sent as given, with no framing added and no reply read.
            _usbTransport.Write(buffer);
        }

        /// <summary>
        /// 读取响应并验证地址，带FIFO残留检测与自动恢复
        /// 原理：读取到的帧如果地址不匹配，说明FIFO中有残留旧帧，需要继续读取直到获取正确响应
        /// </summary>
        /// <param name="expectedAddr">期望的寄存器地址</param>
        /// <param name="isWriteAck">true=写ACK（地址匹配且结果成功），false=读响应（需解析数据）</param>
        /// <returns>读操作返回寄存器数值，写操作返回0</returns>
        private ushort ReadAndValidateResponse(byte expectedAddr, bool isWriteAck)
        {
            int retryCount = 0;

            while (retryCount < FIFO_PURGE_MAX_RETRY)
            {
                byte[] responsePacket;
                try
                {
                    // A transport read failure ends the loop at once and is not retried; only
                    // frames that fail to parse use up a retry.
                    responsePacket = _usbTransport.Read();
                }
                catch (Exception ex)
                {
                    throw new Exception($"读取响应失败(尝试{retryCount + 1}): {ex.Message}");
                }

                // 提取前4字节响应数据
                byte[] registerResponse = PacketBuilder.ExtractRegisterResponse(responsePacket);

                if (isWriteAck)
                {
                    // 写ACK: 检查地址匹配及结果
                    byte actualAddr;
                    // A matching address with a failure result byte also fails the parse and
                    // triggers another read.
                    if (PacketBuilder.ParseWriteRegisterResponse(registerResponse, expectedAddr, out actualAddr))
                    {
                        return 0; // 写操作成功
                    }
                }
                else
                {
                    // 读响应: 检查地址匹配并提取数值
                    ushort readData;
                    if (PacketBuilder.ParseReadRegisterResponse(registerResponse, expectedAddr, out readData))
                    {
                        return readData;
                    }
                }

                // 地址不匹配 → FIFO有残留旧帧，继续读取下一帧
                Debug.WriteLine($"[USB DRV] FIFO残留检测: 期望地址0x{expectedAddr:X2}, 尝试{retryCount + 1}/{FIFO_PURGE_MAX_RETRY}");
                // Example: two stale frames followed by the right one succeed on the third read,
                // while three bad frames in a row reach the throw below.
                retryCount++;
            }

            throw new Exception($"FIFO错位: 无法获取地址 0x{expectedAddr:X2} 的正确响应(已尝试{FIFO_PURGE_MAX_RETRY}次)");
        }

        /// <summary>
        /// 清理IN通道残留帧 — 在检测到FIFO错位时调用
        /// 策略：连续读取直到出错（表示FIFO已空），确保下次发送命令时从干净状态开始
        /// </summary>
        private void PurgeInFifo()
        {
            int purgeCount = 0;
            // 最多清理FIFO_PURGE_MAX_RETRY个帧，防止无限循环
            while (purgeCount < FIFO_PURGE_MAX_RETRY)
            {
                try
                {
                    // Frames read here are discarded; at most three are drained, and any read
                    // exception ends the drain silently.
                    _usbTransport.Read();
                    purgeCount++;
                }
                catch
                {
                    // 读取异常（通常是超时）说明FIFO已空，清理完成
                    break;
                }
            }
        }
    }
}
