/*
 * Finds every physical monitor behind each Windows display and reads and writes its DDC/CI
 * settings. MonitorManager walks the displays with EnumDisplayMonitors, expands each one into its
 * physical monitors, and wraps each in a MonitorInfo. Building a MonitorInfo probes the monitor by
 * reading feature 16 and caches what it gets back. The manager keeps one selected monitor and a
 * status text, and forwards brightness and colour writes to that monitor. It raises
 * PropertyChanged by hand so a bound UI sees the changes, because MonitorInfo itself sends no
 * notifications.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;





namespace MonitorControl_DDC
{
    // 显示器信息类
    public class MonitorInfo : IDisposable
    {
        public int Index { get; set; }
        public string Description { get; set; }
        public IntPtr Handle { get; set; }
        public string DeviceName { get; set; }
        /// <summary>
        /// This is a cached value. It changes only after a successful read of feature 16 or a
        /// successful SetBrightness, and it is not re-read until RefreshBrightness runs.
        /// </summary>
        public uint CurrentBrightness { get; set; }
        public uint CurrentColorTemp { get; set; }
        /// <summary>
        /// Stays 0 until a read of feature 16 succeeds, and SetBrightness clamps every request to
        /// it.
        /// </summary>
        public uint MaxBrightness { get; set; }
        public bool SupportsDDC { get; set; }

        /// <summary>
        /// Construction does device I/O. It reads feature 16 once to decide SupportsDDC, then reads
        /// it again to fill the brightness fields only if that first read succeeded.
        /// </summary>
        public MonitorInfo(int index, string description, IntPtr handle, string deviceName)
        {
            Index = index;
            Description = description;
            Handle = handle;
            DeviceName = deviceName;
            SupportsDDC = CheckDDCSupport();
            if (SupportsDDC)
            {
                GetBrightnessInfo();
            }
        }

        /// <summary>
        /// A monitor counts as DDC-capable only if it answers a read of feature 16. The returned
        /// values and handle are thrown away, and any exception counts as no support.
        /// </summary>
        private bool CheckDDCSupport()
        {
            try
            {
                uint currentValue, maxValue;
                IntPtr monitorHandle;

                return MonitorApi.GetVCPFeatureAndVCPFeatureReply(
                    Handle,
                    16,
                    out monitorHandle,
                    out currentValue,
                    out maxValue);
            }
            catch
            {
                return false;
            }
        }

        private void GetBrightnessInfo()
        {
            try
            {
                uint currentValue, maxValue;
                IntPtr monitorHandle;

                // The fields change only when the read succeeds, so a failed refresh keeps the
                // last known values.
                if (MonitorApi.GetVCPFeatureAndVCPFeatureReply(
                    Handle,
                    16,
                    out monitorHandle,
                    out currentValue,
                    out maxValue))
                {
                    CurrentBrightness = currentValue;
                    MaxBrightness = maxValue;
                }
            }
            catch
            {
                // 忽略错误，保持默认值
            }
        }

        public bool SetBrightness(uint brightness)
        {
            try
            {
                // Clamp example: with MaxBrightness 100, a request of 150 is sent as 100 and
                // cached as 100 if the write succeeds.
                if (brightness > MaxBrightness)
                {
                    brightness = MaxBrightness;
                }

                bool result = MonitorApi.SetVCPFeature(
                    Handle,
                    16,
                    brightness);

                if (result)
                {
                    CurrentBrightness = brightness;
                }

                return result;
            }
            catch
            {
                return false;
            }
        }

        public bool SetColorTemp(uint colortemp)
        {
            try
            {
                if (colortemp > MaxBrightness)
                {
                    colortemp = MaxBrightness;
                }

                // This writes feature 20 with the clamped value. CurrentColorTemp is cached only
                // on success and is never read back from the monitor.
                bool result = MonitorApi.SetVCPFeature(
                    Handle,
                    20, // <--- 这里必须是 20
                    colortemp);

                if (result)
                {
                    CurrentColorTemp = colortemp;
                }

                return result;
            }
            catch
            {
                return false;
            }
        }

        public void RefreshBrightness()
        {
            GetBrightnessInfo();
        }

        public void Dispose()
        {
            // Zeroing Handle after DestroyPhysicalMonitor turns a second Dispose into a no-op.
            // Later Set calls then pass a zero handle.
            if (Handle != IntPtr.Zero)
            {
                MonitorApi.DestroyPhysicalMonitor(Handle);
                Handle = IntPtr.Zero;
            }
        }
    }

    // 显示器管理类
    public class MonitorManager : INotifyPropertyChanged
    {
        /// <summary>
        /// The UI binds to this collection. RefreshMonitors clears it and refills it in place, so
        /// the setter is only needed when the whole collection is swapped.
        /// </summary>
        private ObservableCollection<MonitorInfo> _monitors = new ObservableCollection<MonitorInfo>();
        private MonitorInfo _selectedMonitor;
        private string _statusMessage = "就绪";

        public ObservableCollection<MonitorInfo> Monitors
        {
            get { return _monitors; }
            set
            {
                _monitors = value;
                OnPropertyChanged("Monitors");
            }
        }

        public MonitorInfo SelectedMonitor
        {
            get { return _selectedMonitor; }
            set
            {
                // CanAdjustBrightness is also announced here because it has no backing field and
                // depends only on the selection.
                _selectedMonitor = value;
                OnPropertyChanged("SelectedMonitor");
                OnPropertyChanged("CanAdjustBrightness");
            }
        }

        public string StatusMessage
        {
            get { return _statusMessage; }
            set
            {
                _statusMessage = value;
                OnPropertyChanged("StatusMessage");
            }
        }

        public bool CanAdjustBrightness
        {
            get { return SelectedMonitor != null && SelectedMonitor.SupportsDDC; }
        }

        public MonitorManager()
        {
            // Constructing the manager scans and probes all monitors at once.
            RefreshMonitors();
        }

        public void RefreshMonitors()
        {
            try
            {
                // 释放并清空旧的显示器列表
                foreach (var monitor in Monitors)
                {
                    monitor.Dispose();
                }
                Monitors.Clear();

                StatusMessage = "正在扫描显示器...";

                // 收集检测到的显示器
                var detectedMonitors = new List<MonitorInfo>();
                // The index runs across all displays. For example, two displays with one physical
                // monitor each give indices 0 and 1.
                int monitorIndex = 0;

                // 枚举显示器的回调
                MonitorApi.MonitorEnumProc enumProc = delegate (IntPtr hMonitor, IntPtr hdcMonitor, IntPtr lprcMonitor, IntPtr dwData)
                {
                    try
                    {
                        // 获取物理显示器数量
                        uint numberOfPhysicalMonitors;
                        if (MonitorApi.GetNumberOfPhysicalMonitorsFromHMONITOR(hMonitor, out numberOfPhysicalMonitors))
                        {
                            // The count query sizes the array that GetPhysicalMonitorsFromHMONITOR
                            // fills.
                            MonitorApi.PHYSICAL_MONITOR[] physicalMonitorArray = new MonitorApi.PHYSICAL_MONITOR[numberOfPhysicalMonitors];

                            if (MonitorApi.GetPhysicalMonitorsFromHMONITOR(hMonitor, numberOfPhysicalMonitors, physicalMonitorArray))
                            {
                                for (int i = 0; i < physicalMonitorArray.Length; i++)
                                {
                                    var physicalMonitor = physicalMonitorArray[i];

                                    // 获取显示器信息
                                    MonitorApi.MONITORINFOEX monitorInfo = new MonitorApi.MONITORINFOEX();
                                    // GetMonitorInfo reads cbSize to tell which structure it was
                                    // given, so cbSize must hold the MONITORINFOEX size first.
                                    monitorInfo.cbSize = Marshal.SizeOf(typeof(MonitorApi.MONITORINFOEX));
                                    // The info belongs to the display, not the physical monitor,
                                    // so every physical monitor on one display gets the same
                                    // device name.
                                    MonitorApi.GetMonitorInfo(hMonitor, ref monitorInfo);

                                    var monitor = new MonitorInfo(
                                        monitorIndex++,
                                        physicalMonitor.szPhysicalMonitorDescription,
                                        physicalMonitor.hPhysicalMonitor,
                                        monitorInfo.szDevice
                                    );

                                    detectedMonitors.Add(monitor);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // 记录错误但继续处理其他显示器
                        StatusMessage = string.Format("枚举显示器时出错: {0}", ex.Message);
                    }

                    return true;
                };

                // 执行枚举
                MonitorApi.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, enumProc, IntPtr.Zero);

                // 更新UI
                foreach (var monitor in detectedMonitors)
                {
                    Monitors.Add(monitor);
                }

                // 选择第一个显示器
                SelectedMonitor = Monitors.FirstOrDefault();
                StatusMessage = string.Format("找到 {0} 个显示器", Monitors.Count);
            }
            catch (Exception ex)
            {
                StatusMessage = string.Format("刷新显示器失败: {0}", ex.Message);
            }
        }

        /// <summary>
        /// The checks run in order: no selection, then no DDC support. Each sets its own status and
        /// returns false before any device write.
        /// </summary>
        public bool SetBrightness(uint brightness)
        {
            if (SelectedMonitor == null)
            {
                StatusMessage = "请先选择显示器";
                return false;
            }

            if (!SelectedMonitor.SupportsDDC)
            {
                StatusMessage = "选中的显示器不支持DDC/CI";
                return false;
            }

            try
            {
                bool result = SelectedMonitor.SetBrightness(brightness);
                if (result)
                {
                    StatusMessage = string.Format("亮度已设置为 {0}", brightness);
                    // Raising the event for the whole selected object is the only way a bound UI
                    // learns the new CurrentBrightness.
                    OnPropertyChanged("SelectedMonitor"); // 通知UI刷新
                }
                else
                {
                    StatusMessage = "设置亮度失败";
                }
                return result;
            }
            catch (Exception ex)
            {
                StatusMessage = string.Format("设置亮度时出错: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses the same guards as SetBrightness. A successful write leaves StatusMessage as it
        /// was.
        /// </summary>
        public bool SetColor(uint colortemp)
        {
            if (SelectedMonitor == null)
            {
                StatusMessage = "请先选择显示器";
                return false;
            }

            if (!SelectedMonitor.SupportsDDC)
            {
                StatusMessage = "选中的显示器不支持DDC/CI";
                return false;
            }

            try
            {
                bool result = SelectedMonitor.SetColorTemp(colortemp);
                if (result)
                {

                    OnPropertyChanged("SelectedMonitor"); // 通知UI刷新
                }
                else
                {
                    StatusMessage = "设置亮度失败";
                }
                return result;
            }
            catch (Exception ex)
            {
                StatusMessage = string.Format("设置亮度时出错: {0}", ex.Message);
                return false;
            }
        }

        public void RefreshSelectedMonitor()
        {
            // Only feature 16 is re-read, so the cached colour temperature stays as it was. With
            // nothing selected this does nothing, and the status is unchanged.
            if (SelectedMonitor != null)
            {
                SelectedMonitor.RefreshBrightness();
                OnPropertyChanged("SelectedMonitor");
                StatusMessage = "已刷新显示器信息";
            }
        }

        // 接口属性更改事件并手动触发属性通知
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills propertyName only when the caller leaves it out; every caller
        /// here passes the name explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = "null")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
