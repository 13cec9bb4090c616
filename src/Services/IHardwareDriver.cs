/*
 * Abstracts register access: 16-bit reads and writes by byte address, plus raw byte-stream writes.
 */
namespace DmdControlSystem.Services
{
    public interface IHardwareDriver
    {
        void Write(byte addr, ushort data);
        ushort Read(byte addr);
        void WriteStream(byte[] buffer);
    }
}
