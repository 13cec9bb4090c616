// Stand-in for Cypress's CyUSB.dll, which no package registry serves: only the members this
// program calls, with the boards in USBDeviceList.Attached (one SimulatedBoard by default) in
// place of real USB hardware. Reference the vendor's CyUSB.dll instead to drive a real board.
using System;
using System.Collections.Generic;

namespace CyUSB
{
    public static class CyConst
    {
        public const byte DEVICES_CYUSB = 0x01;
    }

    /// <summary>
    /// Snapshot of the attached devices, taken when the list is created.
    /// </summary>
    public class USBDeviceList
    {
        /// <summary>
        /// The boards the stand-in reports as attached; a test may empty it or attach another board.
        /// </summary>
        public static readonly List<USBDevice> Attached = new List<USBDevice> { new SimulatedBoard().Device };

        private readonly List<USBDevice> _devices;

        public USBDeviceList(byte deviceMask)
        {
            // Every attached board counts as a CyUSB device, so the mask selects nothing here.
            _devices = new List<USBDevice>(Attached);
        }

        public int Count => _devices.Count;

        public USBDevice this[int index] => _devices[index];
    }

    public class USBDevice
    {
        public string FriendlyName { get; }

        public USBDevice(string friendlyName)
        {
            FriendlyName = friendlyName;
        }
    }

    public class CyUSBDevice : USBDevice
    {
        public CyUSBEndPoint[] EndPoints { get; }

        public CyUSBDevice(string friendlyName, params CyUSBEndPoint[] endPoints) : base(friendlyName)
        {
            EndPoints = endPoints;
        }
    }

    /// <summary>
    /// One endpoint of a simulated board; bit 7 of the address marks an IN endpoint.
    /// </summary>
    public class CyUSBEndPoint
    {
        private readonly SimulatedBoard _board;

        public byte Address { get; }
        public byte Attributes { get; }
        public bool bIn => (Address & 0x80) != 0;

        public CyUSBEndPoint(byte address, byte attributes, SimulatedBoard board)
        {
            Address = address;
            Attributes = attributes;
            _board = board;
        }

        /// <summary>
        /// OUT: hands len bytes of buf to the board. IN: copies the oldest queued reply into buf and
        /// sets len to its length; false when no reply is queued, as a real read times out.
        /// </summary>
        public bool XferData(ref byte[] buf, ref int len)
        {
            if (!bIn)
            {
                _board.Receive(buf, len);
                return true;
            }

            byte[] reply = _board.TakeReply();
            if (reply == null)
            {
                len = 0;
                return false;
            }
            len = Math.Min(len, reply.Length);
            Array.Copy(reply, buf, len);
            return true;
        }
    }
}
