/*
 * Connects through USBDeviceManager, then sends every device command through RunOnDevice, which
 * logs instead of throwing when no driver is held or the action fails. A refresh reads a fixed
 * list of registers into a snapshot array indexed by register address, and every status LED and
 * the version text are computed from that snapshot, so they change only after a refresh. Register
 * reads and writes parse hexadecimal text from the bound properties. Images load as raw Gray8
 * bytes and go out as a run of packets, with only the final packet flagged as last. Each log line
 * gets a timestamp, and that includes the messages raised by the USB service.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using DmdControlSystem.Models;
using DmdControlSystem.Services;

namespace DmdControlSystem.ViewModels
{
    /// <summary>
    /// Binds MainWindow to the USB service and, once connected, to the hardware driver.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        // Read by Refresh; the error registers clear on read, so no other place reads them.
        private static readonly byte[] StatusRegisters =
        {
            FpgaRegisters.VER_HIGH, FpgaRegisters.VER_LOW, FpgaRegisters.INIT_DONE, FpgaRegisters.RUNNING,
            FpgaRegisters.HSS_RUNNING, FpgaRegisters.IRQ,
            FpgaRegisters.AURORA_UP_LANE0, FpgaRegisters.AURORA_UP_LANE1, FpgaRegisters.AURORA_UP_LANE2, FpgaRegisters.AURORA_UP_LANE3,
            FpgaRegisters.AURORA_HARD_ERR0, FpgaRegisters.AURORA_HARD_ERR1, FpgaRegisters.AURORA_HARD_ERR2, FpgaRegisters.AURORA_HARD_ERR3,
            FpgaRegisters.AURORA_SOFT_ERR0, FpgaRegisters.AURORA_SOFT_ERR1, FpgaRegisters.AURORA_SOFT_ERR2, FpgaRegisters.AURORA_SOFT_ERR3
        };

        private readonly USBDeviceManager _usbService;
        /// <summary>
        /// The array has 256 entries, one for every byte value, so any register address indexes it
        /// without a range check. Addresses not in StatusRegisters stay 0, and their LEDs read as
        /// off.
        /// </summary>
        private readonly ushort[] _status = new ushort[256];
        /// <summary>
        /// Stays null until a file passes LoadImage's length check. A rejected file leaves the
        /// previously loaded image in place.
        /// </summary>
        private byte[] _imageData;
        private string _outEndpointText;
        private string _inEndpointText;
        private string _versionText;
        private string _registerValueText = "";

        public event PropertyChangedEventHandler PropertyChanged;

        public MainViewModel(USBDeviceManager usbService)
        {
            _usbService = usbService;
            // Forwarding the service's messages puts scan progress, such as the scanning line the
            // tests look for, into the same timestamped log.
            _usbService.LogMessage += (sender, message) => Log(message);

            ConnectCommand = new RelayCommand(_ => Connect());
            RefreshCommand = new RelayCommand(_ => RunOnDevice("刷新状态", RefreshStatus));
            // The cast of the command parameter to byte happens inside the body, so a parameter of
            // another type is caught and logged by RunOnDevice, not thrown.
            ModeCommand = new RelayCommand(p => RunOnDevice("发送命令", () => SendModeCommand((byte)p)));
            ApplyCommand = new RelayCommand(_ => RunOnDevice("应用脉冲设置", ApplyPulseSettings));
            ReadRegisterCommand = new RelayCommand(_ => RunOnDevice("读寄存器", ReadRegister));
            WriteRegisterCommand = new RelayCommand(_ => RunOnDevice("写寄存器", WriteRegister));
            // This command is not wrapped in RunOnDevice, so an image can be loaded before any
            // device is connected.
            LoadImageCommand = new RelayCommand(_ => PickImageFile());
            SendDynamicCommand = new RelayCommand(_ => RunOnDevice("发送动态图像", () => SendImage(true)));
            SendStaticCommand = new RelayCommand(_ => RunOnDevice("发送静态图像", () => SendImage(false)));
        }

        public ObservableCollection<string> LogMessages { get; } = new ObservableCollection<string>();

        public ICommand ConnectCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand ModeCommand { get; }
        public ICommand ApplyCommand { get; }
        public ICommand ReadRegisterCommand { get; }
        public ICommand WriteRegisterCommand { get; }
        public ICommand LoadImageCommand { get; }
        public ICommand SendDynamicCommand { get; }
        public ICommand SendStaticCommand { get; }

        public IHardwareDriver Driver { get; private set; }

        /// <summary>
        /// Computed from Driver and has no setter, so Connect raises its change notification by
        /// hand.
        /// </summary>
        public bool IsConnected => Driver != null;
        public string OutEndpointText { get => _outEndpointText; private set => SetProperty(ref _outEndpointText, value); }
        public string InEndpointText { get => _inEndpointText; private set => SetProperty(ref _inEndpointText, value); }
        public string VersionText { get => _versionText; private set => SetProperty(ref _versionText, value); }

        // ---------- 状态指示灯 ----------
        public bool InitDone => IsSet(FpgaRegisters.INIT_DONE);
        public bool Running => IsSet(FpgaRegisters.RUNNING);
        public bool HssRunning => IsSet(FpgaRegisters.HSS_RUNNING);
        public bool AuroraUpLane0 => IsSet(FpgaRegisters.AURORA_UP_LANE0);
        public bool AuroraUpLane1 => IsSet(FpgaRegisters.AURORA_UP_LANE1);
        public bool AuroraUpLane2 => IsSet(FpgaRegisters.AURORA_UP_LANE2);
        public bool AuroraUpLane3 => IsSet(FpgaRegisters.AURORA_UP_LANE3);
        public bool Irq => IsSet(FpgaRegisters.IRQ);
        public bool AuroraHardErr0 => IsSet(FpgaRegisters.AURORA_HARD_ERR0);
        public bool AuroraHardErr1 => IsSet(FpgaRegisters.AURORA_HARD_ERR1);
        public bool AuroraHardErr2 => IsSet(FpgaRegisters.AURORA_HARD_ERR2);
        public bool AuroraHardErr3 => IsSet(FpgaRegisters.AURORA_HARD_ERR3);
        // Soft errors are error codes, lit for any non-zero value.
        public bool AuroraSoftErr0 => _status[FpgaRegisters.AURORA_SOFT_ERR0] != 0;
        public bool AuroraSoftErr1 => _status[FpgaRegisters.AURORA_SOFT_ERR1] != 0;
        public bool AuroraSoftErr2 => _status[FpgaRegisters.AURORA_SOFT_ERR2] != 0;
        public bool AuroraSoftErr3 => _status[FpgaRegisters.AURORA_SOFT_ERR3] != 0;

        // ---------- 寄存器读写 (十六进制) ----------
        public string RegisterAddressText { get; set; } = "";
        /// <summary>
        /// This one property is both the input for WriteRegister and the output of ReadRegister.
        /// </summary>
        public string RegisterValueText { get => _registerValueText; set => SetProperty(ref _registerValueText, value); }

        // ---------- 脉冲与几何设置 ----------
        public PulseSource SelectedPulseSource { get; set; } = PulseSource.Internal;
        public ushort StartRow { get; set; }
        /// <summary>
        /// Only the exact value 2048 selects row-count code 2. Every other value, including the
        /// default 1024, writes code 1.
        /// </summary>
        public int RowCount { get; set; } = 1024;
        public ushort PulseCount { get; set; }
        public ushort PulseFrequency { get; set; }
        public BlkldType SelectedBlkldType { get; set; } = BlkldType.None;

        private void Connect()
        {
            ConnectionResult result = _usbService.AutoConnectDevice();
            Log(result.Message);
            // Driver takes whatever the result carries. A failed attempt that returns no driver
            // therefore leaves the view model disconnected, even if an earlier connect had
            // succeeded.
            Driver = result.Driver;
            OutEndpointText = result.OutEndpointDesc;
            InEndpointText = result.InEndpointDesc;
            OnPropertyChanged(nameof(IsConnected));
            if (result.IsSuccess)
                RefreshCommand.Execute(null);
        }

        private void RefreshStatus()
        {
            foreach (byte addr in StatusRegisters)
                _status[addr] = Driver.Read(addr);
            // Both halves are formatted as decimal. For example, 5 and 2 give "5.2".
            VersionText = $"{_status[FpgaRegisters.VER_HIGH]}.{_status[FpgaRegisters.VER_LOW]}";
            // Every LED derives from the snapshot, so one notification refreshes them all.
            OnPropertyChanged(string.Empty);
            Log("状态已刷新");
        }

        private void SendModeCommand(byte addr)
        {
            // Each mode command is triggered by writing 1 to that command's own register address.
            Driver.Write(addr, 1);
            Log($"已发送命令: 0x{addr:X2}");
        }

        private void ApplyPulseSettings()
        {
            Driver.Write(FpgaRegisters.PULSE_SEL, (ushort)SelectedPulseSource);
            Driver.Write(FpgaRegisters.DMD_START_ROW, StartRow);
            Driver.Write(FpgaRegisters.DMD_ROW_COUNT, (ushort)(RowCount == 2048 ? 2 : 1));
            // The 16-bit value is split across two registers, low byte first. For example, 0x0302
            // writes 0x02 to the low register and 0x03 to the high one.
            Driver.Write(FpgaRegisters.PULSE_CNT_L, (ushort)(PulseCount & 0xFF));
            Driver.Write(FpgaRegisters.PULSE_CNT_H, (ushort)(PulseCount >> 8));
            Driver.Write(FpgaRegisters.PULSE_FREQ_L, (ushort)(PulseFrequency & 0xFF));
            Driver.Write(FpgaRegisters.PULSE_FREQ_H, (ushort)(PulseFrequency >> 8));
            Driver.Write(FpgaRegisters.BLKLD_TYPE, (ushort)SelectedBlkldType);
            Log("脉冲与几何设置已写入");
        }

        private void ReadRegister()
        {
            // ParseHex caps the value at 0xFF, so the byte cast cannot truncate. Input such as
            // "0x100" throws, and RunOnDevice logs the error.
            byte addr = (byte)ParseHex(RegisterAddressText, byte.MaxValue);
            ushort value = Driver.Read(addr);
            // Always shown as four hex digits with a prefix, for example 0x1A2B.
            RegisterValueText = $"0x{value:X4}";
            Log($"读寄存器 0x{addr:X2} = 0x{value:X4}");
        }

        private void WriteRegister()
        {
            byte addr = (byte)ParseHex(RegisterAddressText, byte.MaxValue);
            // Capped at 0xFFFF, so the ushort cast keeps every accepted value.
            ushort value = (ushort)ParseHex(RegisterValueText, ushort.MaxValue);
            Driver.Write(addr, value);
            Log($"写寄存器 0x{addr:X2} = 0x{value:X4}");
        }

        /// <summary>
        /// Loads a raw Gray8 file: one byte a pixel, whole rows of 4096 pixels.
        /// </summary>
        public void LoadImage(string path)
        {
            try
            {
                byte[] data = File.ReadAllBytes(path);
                // Empty files and files with a partial row are refused. For example, 8193 bytes is
                // two rows plus one byte, so it is rejected.
                if (data.Length == 0 || data.Length % PacketBuilder.GRAY8_BYTES_PER_ROW != 0)
                {
                    Log($"图像文件长度 {data.Length} 不是 {PacketBuilder.GRAY8_BYTES_PER_ROW} 字节整行的整数倍，已拒绝");
                    return;
                }
                _imageData = data;
                Log($"已加载图像: {Path.GetFileName(path)} ({data.Length / PacketBuilder.GRAY8_BYTES_PER_ROW} 行)");
            }
            catch (Exception ex)
            {
                // Read errors such as a missing file are logged, and the current image stays
                // loaded.
                Log($"加载图像失败: {ex.Message}");
            }
        }

        // The only WPF call in the view model: the file dialog.
        private void PickImageFile()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Gray8 原始数据 (*.raw;*.bin)|*.raw;*.bin|所有文件 (*.*)|*.*" };
            // ShowDialog returns a nullable bool, so only an explicit true loads the file.
            if (dialog.ShowDialog() == true)
                LoadImage(dialog.FileName);
        }

        private void SendImage(bool dynamic)
        {
            if (_imageData == null)
            {
                Log("请先加载图像");
                return;
            }

            // Always a whole number, because LoadImage accepts only whole rows.
            int rows = _imageData.Length / PacketBuilder.GRAY8_BYTES_PER_ROW;
            int packetCount = PacketBuilder.CalculateGray8PacketCount(rows);
            for (int i = 0; i < packetCount; i++)
            {
                int offset = i * PacketBuilder.GRAY8_PAYLOAD_PER_PACKET;
                // Math.Min trims the final slice to the bytes that remain. With the 1020-byte
                // payload the tests use, two rows (8192 bytes) give nine slices, and the ninth
                // starts at 8160 and carries 32 bytes.
                int length = Math.Min(PacketBuilder.GRAY8_PAYLOAD_PER_PACKET, _imageData.Length - offset);
                // Only the final packet is built with the last-packet flag.
                bool isLast = i == packetCount - 1;
                Driver.WriteStream(dynamic
                    ? PacketBuilder.BuildDynamicGray8ImagePacket(_imageData, offset, length, isLast)
                    : PacketBuilder.BuildStaticGray8ImagePacket(_imageData, offset, length, isLast));
            }
            Log($"已发送{(dynamic ? "动态" : "静态")}图像: {packetCount} 个数据包");
        }

        /// <summary>
        /// Runs a device action, logging instead of throwing when not connected or when it fails.
        /// </summary>
        private void RunOnDevice(string action, Action body)
        {
            // Checked before the body runs, so the actions can use Driver without a null check.
            if (Driver == null)
            {
                Log($"{action}失败: 设备未连接");
                return;
            }
            try
            {
                // Any exception from the body is caught here, including FormatException from
                // ParseHex and transfer failures, and logged with the action name.
                body();
            }
            catch (Exception ex)
            {
                Log($"{action}失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Only bit 0 counts. A value of 5 lights the LED and a value of 2 does not.
        /// </summary>
        private bool IsSet(byte addr) => (_status[addr] & 0x01) != 0;

        private static uint ParseHex(string text, uint max)
        {
            // Null is treated as empty text. Empty text then fails TryParse and throws.
            string digits = (text ?? "").Trim();
            if (digits.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                digits = digits.Substring(2);
            // TryParse fails on non-hex characters, inner spaces and more than eight digits. A
            // value above max, such as 0x100 against 0xFF, also throws, so callers can narrow the
            // result safely.
            if (!uint.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint value) || value > max)
                throw new FormatException($"无效的十六进制输入 \"{text}\" (最大 0x{max:X})");
            return value;
        }

        private void Log(string message)
        {
            // Messages are prefixed with the local time as HH:mm:ss.
            LogMessages.Add($"[{DateTime.Now:HH:mm:ss}] {message}");
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // The change notification is raised even when the new value equals the old one.
            field = value;
            OnPropertyChanged(propertyName);
        }
    }
}
