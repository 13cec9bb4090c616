// Part of the CyUSB stand-in: a simulated board behind the endpoints, with no FPGA behaviour
// beyond a register file. "TTTT" packets store a register and queue an ACK, "SSSS" packets
// queue the register's value, "WWWW"/"VVVV" image packets are kept in ImagePackets.
using System;
using System.Collections.Generic;

namespace CyUSB
{
    public class SimulatedBoard
    {
        private const int PacketSize = 1024;

        private readonly Queue<byte[]> _replies = new Queue<byte[]>();

        public ushort[] Registers { get; } = new ushort[256];
        public List<byte[]> ImagePackets { get; } = new List<byte[]>();

        /// <summary>
        /// Control endpoint 0x00, bulk OUT 0x01 and bulk IN 0x81.
        /// </summary>
        public CyUSBDevice Device { get; }

        public SimulatedBoard()
        {
            Device = new CyUSBDevice("模拟 DMD 板",
                new CyUSBEndPoint(0x00, 0x00, this),
                new CyUSBEndPoint(0x01, 0x02, this),
                new CyUSBEndPoint(0x81, 0x02, this));
        }

        internal void Receive(byte[] data, int length)
        {
            for (int offset = 0; offset + PacketSize <= length; offset += PacketSize)
            {
                byte[] packet = new byte[PacketSize];
                Array.Copy(data, offset, packet, 0, PacketSize);
                byte marker = packet[0];
                if (packet[1] != marker || packet[2] != marker || packet[3] != marker) continue;

                byte addr = packet[4];
                switch ((char)marker)
                {
                    case 'T':
                        Registers[addr] = (ushort)(packet[6] | (packet[7] << 8));
                        QueueReply(marker, addr, 0x01);
                        break;
                    case 'S':
                        QueueReply(marker, addr, (byte)(Registers[addr] & 0xFF), (byte)(Registers[addr] >> 8));
                        break;
                    case 'W':
                    case 'V':
                        ImagePackets.Add(packet);
                        break;
                }
            }
        }

        internal byte[] TakeReply() => _replies.Count > 0 ? _replies.Dequeue() : null;

        private void QueueReply(params byte[] head)
        {
            byte[] reply = new byte[PacketSize];
            Array.Copy(head, reply, head.Length);
            _replies.Enqueue(reply);
        }
    }
}
