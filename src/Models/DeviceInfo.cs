/*
 * Plain data holder pairing a CyUSB device with its list index, friendly name and vendor/product
 * IDs.
 */
namespace DmdControlSystem.Models
{
    public class DeviceInfo
    {
        public int Index { get; set; }
        public string FriendlyName { get; set; }
        public int VendorID { get; set; }
        public int ProductID { get; set; }
        public CyUSB.CyUSBDevice Device { get; set; }
    }
}
