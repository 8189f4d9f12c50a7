/*
 * P/Invoke signatures and marshalled structs for DDC/CI monitor control. The calls chain in a
 * fixed order: EnumDisplayMonitors hands each HMONITOR to a MonitorEnumProc,
 * GetNumberOfPhysicalMonitorsFromHMONITOR gives the size of the PHYSICAL_MONITOR array, and
 * GetPhysicalMonitorsFromHMONITOR fills it. The VCP calls then take each hPhysicalMonitor, and
 * DestroyPhysicalMonitor releases it.
 */
using System;
using System.Runtime.InteropServices;

namespace MonitorControl_DDC
{
    // The Win32 calls Monitor.cs makes: DDC/CI through dxva2.dll, the display monitors through user32.dll.
    internal static class MonitorApi
    {
        [DllImport("dxva2.dll")]
        public static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, out uint pdwNumberOfPhysicalMonitors);

        [DllImport("dxva2.dll")]
        public static extern bool GetPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, uint dwPhysicalMonitorArraySize, [Out] PHYSICAL_MONITOR[] pPhysicalMonitorArray);

        [DllImport("dxva2.dll")]
        public static extern bool GetVCPFeatureAndVCPFeatureReply(IntPtr hMonitor, byte bVCPCode, out IntPtr pvct, out uint pdwCurrentValue, out uint pdwMaximumValue);

        [DllImport("dxva2.dll")]
        public static extern bool SetVCPFeature(IntPtr hMonitor, byte bVCPCode, uint dwNewValue);

        [DllImport("dxva2.dll")]
        public static extern bool DestroyPhysicalMonitor(IntPtr hMonitor);

        /// <summary>
        /// The caller must keep the delegate instance referenced until EnumDisplayMonitors returns,
        /// or it may be collected while native code still calls it; returning false stops the
        /// enumeration.
        /// </summary>
        public delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, IntPtr lprcMonitor, IntPtr dwData);

        [DllImport("user32.dll")]
        public static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX lpmi);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PHYSICAL_MONITOR
        {
            public IntPtr hPhysicalMonitor;
            /// <summary>
            /// SizeConst 128 matches the native fixed-size description buffer, so the struct
            /// marshals at its native size and array elements line up.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szPhysicalMonitorDescription;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left, top, right, bottom;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MONITORINFOEX
        {
            /// <summary>
            /// Set this to Marshal.SizeOf of the struct before calling GetMonitorInfo; the call
            /// uses it to tell MONITORINFOEX from the smaller MONITORINFO, and only then fills
            /// szDevice.
            /// </summary>
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szDevice;
        }
    }
}
