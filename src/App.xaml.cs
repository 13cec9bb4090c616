using System.Windows;

namespace DmdControlSystem
{
    // 定义应用程序主类，继承自 Application 基类
    // 这个类负责管理应用的生命周期（启动、运行、关闭）
    public partial class App : Application
    {
        // App.xaml 里已经写了 StartupUri="MainWindow.xaml"。
        // WPF 引擎会读取 App.xaml，自动创建 MainWindow。
    }
}
