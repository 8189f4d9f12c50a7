/*
 * Declares the delegate signatures that MOUSEUSB uses for callbacks. These cover sending data to a
 * device, debug output, event reports, device connect and disconnect, device messages and audio
 * data.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CyUSB;
using NAudio.Wave;
using System.Net.Sockets;

using Microsoft.Win32;
using elecUSBMouse;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using MonitorControl_DDC;

namespace elecUSBMouse
{
    unsafe public partial class MOUSEUSB
    {
#region Delegate
        /// <summary>
        /// SizeParamIndex 1 makes the marshaller size the data array from len.
        /// </summary>
        public delegate int stb_data_send_to_device(
        [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)]
        byte[] data,
        uint len
    );


        /// <summary>
        /// The args pointer is passed as a raw IntPtr and is not unpacked here.
        /// </summary>
        public delegate void stb_debug_func(
           string format,     // 对应 const char* format
           IntPtr args       // 对应 va_list args
       );

        public delegate void stb_debug_only_str_func(
       [MarshalAs(UnmanagedType.LPStr)] string str
   );

          public delegate void stb_event_callback_func(
      uint type,
      [MarshalAs(UnmanagedType.LPStr)] string str,  // 字符串转换
      uint data_len
  );

        public delegate void TF_DeviceConnected(
           string deveiceid,     // 设备ID
           int num2     // 未知额外参数
       );


        public delegate void TF_DeviceDisconnected(
            string deveiceid,     // 设备ID
            int num2     // 未知额外参数
        );


        public delegate void TF_DeviceMessage(
            string deveiceid,
            string data
        );

        /// <summary>
        /// The audio data arrives as a raw pointer with its length.
        /// </summary>
        public delegate void TF_DeviceAudioData(
            string deveiceid,
            IntPtr data,
            int length
        );
        #endregion

    }

}
