/*
 * Builds the window's XAML controls, then creates one USB device manager and passes it to the main
 * view model, which becomes the window's binding context.
 */
using System.Windows;
using DmdControlSystem.ViewModels;
using DmdControlSystem.Services;

namespace DmdControlSystem
{
    // 窗口类继承自 Window，实现了接口 IComponentConnector
    public partial class MainWindow : Window
    {
        // 构造函数：窗口启动时执行的第一段代码
        public MainWindow()
        {
            InitializeComponent();

            USBDeviceManager usbService = new USBDeviceManager();
            this.DataContext = new MainViewModel(usbService);
        }
    }
}
