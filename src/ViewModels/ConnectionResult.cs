using System.Collections.ObjectModel; // 用于 UI 绑定的列表 (ObservableCollection)
using System.ComponentModel;          // 核心接口：INotifyPropertyChanged
using System.Runtime.CompilerServices; // 用于 [CallerMemberName]
using System.Windows;
using System.Windows.Input;            // 用于命令 (ICommand)
using System.Windows.Media;
using DmdControlSystem.Services;       // 引用我们刚才定义的 USB 服务
using Color = System.Windows.Media.Color;

namespace DmdControlSystem.ViewModels
{
    /// <summary>
    /// Outcome of one connection attempt. The driver and endpoint descriptions are meaningful only
    /// when IsSuccess is true; Message carries the reason otherwise.
    /// </summary>
    public class ConnectionResult
    {
        public bool IsSuccess { get; set; }
        public IHardwareDriver Driver { get; set; }
        public string Message { get; set; }
        public string OutEndpointDesc { get; set; }
        public string InEndpointDesc { get; set; }
    }
}
