/*
 * Plain data holder pairing a success flag and message with a hardware driver and descriptions of
 * its out and in endpoints.
 */
using DmdControlSystem.Services;

namespace DmdControlSystem.ViewModels
{
    public class ConnectionResult
    {
        public bool IsSuccess { get; set; }
        public IHardwareDriver Driver { get; set; }
        public string Message { get; set; }
        public string OutEndpointDesc { get; set; }
        public string InEndpointDesc { get; set; }
    }
}
