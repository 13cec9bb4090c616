using CyUSB;
using Xunit;

// The attached board list is static, so tests must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DmdControlSystem.Tests
{
    /// <summary>
    /// Attaches a fresh simulated board, alone, before each test.
    /// </summary>
    public abstract class BoardTestBase
    {
        protected readonly SimulatedBoard Board = new SimulatedBoard();

        protected BoardTestBase()
        {
            USBDeviceList.Attached.Clear();
            USBDeviceList.Attached.Add(Board.Device);
        }
    }
}
