/*
 * Abstracts a USB link that sends and receives raw byte buffers and reports whether it is
 * connected.
 */
namespace DmdControlSystem.Services
{
    public interface IUsbTransport
    {
        void Write(byte[] buffer);
        byte[] Read();
        bool IsConnected { get; }
    }
}
