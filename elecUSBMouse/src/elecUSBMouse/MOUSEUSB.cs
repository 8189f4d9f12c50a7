/*
 * Finds a supported HID mouse through the two CyUSB device lists, captures audio from a matching
 * microphone with NAudio, and forwards that audio in batches to a registered async callback. It
 * also declares native bindings for device messages, audio decoding and an identify flow, keeps
 * their callback delegates in static fields, and stores mouse details in an INI file through
 * IniFunc. InitializeUSB builds the lists once and then calls GetConnectedDevices. That method
 * scans for the first vendor/product group and then tries each further family in turn while
 * myHidDevice is still null. The chosen handles (myHidDevice, myHidDeviceInfo, myHidDeviceback)
 * and the type_mouse/have_hid markers live in static state that the scan methods overwrite.
 * AES-CBC helpers turn a string into Base64 ciphertext and back, and pass a decrypted result of
 * exactly 30 characters to setrsDeviceSecretUSB.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using CyUSB;
using NAudio.Wave;
using System.Windows;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Timers;
using System.Text;
using System.Net.NetworkInformation;

namespace elecUSBMouse
{
    public partial class MOUSEUSB
    {
        /// <summary>
        /// Both lists enumerate the HID class and share the same attach/remove handlers. The scans
        /// read usbDevices_back only to fill myHidDeviceback, and read usbDevices to fill
        /// myHidDevice and myHidDeviceInfo, so one physical device can have a handle in each list.
        /// </summary>
        static CyUSB.USBDeviceList usbDevices,usbDevices_back;
        /// <summary>
        /// First group, matched together in the first two loops of GetConnectedDevices. VID and
        /// VID_tlw1 hold the same vendor value with different product values.
        /// </summary>
        private const int VID = 0x10D6;
        private const int PID = 0xB008;
        /// <summary>
        /// Of the first group, only this product value sets hs_type in the usbDevices_back pass.
        /// </summary>
        private const int VID_tlw = 0x6675;
        private const int PID_tlw = 0x8602;
        private const int VID_tlw1 = 0x10D6;
        private const int PID_tlw1 = 0xB009;
        /// <summary>
        /// Same vendor value as VID_tlw but a different product value. GetConnectedDevices_zh
        /// matches this pair.
        /// </summary>
        private const int VID_zh = 0x6675;
        private const int PID_zh = 0x8601;

        /// <summary>
        /// Five vendor/product pairs built from two vendor values. Each vendor value is paired with
        /// product 100 and 102, and the first one also with 103. These product values are written
        /// in decimal, so 100 equals 0x64.
        /// </summary>
        private const int VID_by = 0x1EA7;
        private const int PID_by = 100;
        private const int VID_by1 = 0x1EA7;
        private const int PID_by1 = 102;
        private const int VID_by2 = 0x32C2;
        private const int PID_by2 = 100;
        private const int VID_by3 = 0x32C2;
        private const int PID_by3 = 102;
        private const int VID_by4 = 0x1EA7;
        private const int PID_by4 = 103;

        /// <summary>
        /// Vendor/product pair for the LANRALIN family.
        /// </summary>
        private const int VID_LANRALIN = 0x3554;
        private const int PID_LANRALIN = 0xFC03;

        /// <summary>
        /// Only pair that GetConnectedDevices_YX matches. Every entry with this pair is taken,
        /// without a path filter.
        /// </summary>
        private const int VID_YX = 0x1A2C;
        private const int PID_YX = 0xE24;

        /// <summary>
        /// Only pair that GetConnectedDevices_ROB matches, on the mi_03 interface in both lists.
        /// </summary>
        private const int VID_ROB = 0x0D8C;
        private const int PID_ROB = 0x0312;

        /// <summary>
        /// InitializeUSB resets this to -1 before a scan. Each matching entry then overwrites it
        /// with that entry's index in the list being iterated, so afterwards it holds the index of
        /// the last match in the last list scanned. That entry need not be the device behind
        /// myHidDevice.
        /// </summary>
        static int deviceIndex = 0x0;
        static Thread tXfers;
        static Thread tXfersInfo;
        static Thread tXfers_usbcheck;

        static string productKey_str,deviceId_str;
        static Thread thread;

        //录音回调
        public delegate void CallbackRecorder(byte[] info);
        /// <summary>
        /// Raised by onDataGetInfo with every raw recorder buffer, before any batching and whether
        /// or not m_back_dataget is set.
        /// </summary>
        public static event CallbackRecorder dataGetInfo;
        //HID数据回调
        public delegate void CallbackCmdInfo(byte[] info);
        /// <summary>
        /// Raised by onCmdGetInfo with the byte array it is given.
        /// </summary>
        public static event CallbackCmdInfo cmdGetInfo;
        
        /// <summary>
        /// Holds the latest 200 ms batch as Base64. senddatapcm reads this field only when its
        /// thread runs, so it sends whatever batch is current at that moment.
        /// </summary>
        static string data_pcm_base64;
        static string str_thread_res,str_thread_res1,str_thread_res2;

        static Func<object, Task<object>> m_back_setInfocpi;
        static Func<object, Task<object>> m_back_release;

        //定时器
        static System.Timers.Timer aTimer;

        //设备回调
        static MOUSEUSB.TF_DeviceConnected bycall_con;
        /// <summary>
        /// Delegates passed to native registration functions must stay reachable for as long as
        /// native code may call them. Keeping them in static fields stops the garbage collector
        /// from collecting them.
        /// </summary>
        static MOUSEUSB.TF_DeviceDisconnected bycall_condis;
        static MOUSEUSB.TF_DeviceMessage bycall_message;
        static MOUSEUSB.TF_DeviceAudioData bycall_data;

        /// <summary>
        /// Status codes share a 0xFF top byte. The second byte groups them (00 dynamic
        /// registration, 01 MQTT connection, 02 data arrival) and the low bytes number the cases
        /// within each group.
        /// </summary>
        const uint STB_DYNREG_SUCCESS = 0xFF000000;
        const uint STB_DYNREG_FAIL = 0xFF000001;
        const uint STB_MQTT_CONNECT_SUCCESS = 0xFF010000;
        const uint STB_MQTT_CONNECT_FAIL = 0xFF010001;
        const uint STB_MQTT_CONNECT_TIMEOUT = 0xFF010002;
        const uint STB_MQTT_CONNECT_OFFLINE = 0xFF010003;
        const uint STB_MQTT_CONNECT_ONLINE = 0xFF010004;
        const uint STB_MQTT_CONNECT_STOP = 0xFF010005;
        const uint STB_DM_DATA_ARRIVED_TOKEN = 0xFF020000;
        const uint STB_DM_DATA_ARRIVED_TOKEN_TIMEOUT = 0xFF020001;
        const uint STB_DM_DATA_ARRIVED_HOST = 0xFF020002;
        const uint STB_DM_DATA_ARRIVED_PARAMS_SIGN = 0xFF020003;

        /// <summary>
        /// Native STB callbacks are held here for the same reason as the device callbacks: native
        /// code calls them later, so the managed delegates must not be collected.
        /// </summary>
        static stb_event_callback_func hs_call_event;
        static stb_debug_func hs_call_debug;
        static stb_debug_only_str_func hs_call_debug_str;
        static stb_data_send_to_device hs_call_send;

        #region StabDynPlugin_sdk.h

        //初始化
        [DllImport("bydm_mic.dll", EntryPoint = "sdkInit", CallingConvention = CallingConvention.Cdecl)]
        public static extern void sdkInit(bool debug);
        //注册连接回调
        [DllImport("bydm_mic.dll", EntryPoint = "registerDeviceConnectedCallbackListener", CallingConvention = CallingConvention.Cdecl)]
        public static extern void registerDeviceConnectedCallbackListener(TF_DeviceConnected pfun);
        //断开连接回调
        [DllImport("bydm_mic.dll", EntryPoint = "registerDeviceDisconnectedCallbackListener", CallingConvention = CallingConvention.Cdecl)]
        public static extern void registerDeviceDisconnectedCallbackListener(TF_DeviceDisconnected pfun);
        //数据回调
        [DllImport("bydm_mic.dll", EntryPoint = "registerDeviceMessageCallbackListener", CallingConvention = CallingConvention.Cdecl)]
        public static extern void registerDeviceMessageCallbackListener(TF_DeviceMessage pfun);
        //音频回调
        [DllImport("bydm_mic.dll", EntryPoint = "registerDeviceAudioDataCallbackListener", CallingConvention = CallingConvention.Cdecl)]
        public static extern void registerDeviceAudioDataCallbackListener(TF_DeviceAudioData pfun);

        //获取连接的设备数量
        [DllImport("bydm_mic.dll", EntryPoint = "getConnectedDeviceCount", CallingConvention = CallingConvention.Cdecl)]
        public static extern int getConnectedDeviceCount();
        //获取设备型号
        [DllImport("bydm_mic.dll", EntryPoint = "getDeviceName", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr getDeviceName(string str_out);
        //获取dongle版本
        [DllImport("bydm_mic.dll", EntryPoint = "getDongleVersion", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool getDongleVersion(string str_out);
        //获取鼠标版本
        [DllImport("bydm_mic.dll", EntryPoint = "getDeviceVersion", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool getDeviceVersion(string str_out);
        //获取鼠标dpi值
        [DllImport("bydm_mic.dll", EntryPoint = "getDeviceAllDpi", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool getDeviceAllDpi(string str_out);
        //获取是否开启麦克风
        [DllImport("bydm_mic.dll", EntryPoint = "getDeviceMicrophoneEnable", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool getDeviceMicrophoneEnable(string str_out);
        //开启/关闭麦克风
        [DllImport("bydm_mic.dll", EntryPoint = "setDeviceMicrophoneEnable", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool setDeviceMicrophoneEnable(string str_out, int enable);
        //获取dongle的SN号
        [DllImport("bydm_mic.dll", EntryPoint = "getDongleSN", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool getDongleSN(string str_out);
        //获取鼠标线的SN号
        [DllImport("bydm_mic.dll", EntryPoint = "getDeviceSN", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool getDeviceSN(string str_out);
        #endregion

        #region sbcble.h
        //初始化
        [DllImport("sbcble.dll", EntryPoint = "Init_sbc", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Init_sbc();

        //sbc解码
        [DllImport("sbcble.dll", EntryPoint = "Sbc_decoder", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Sbc_decoder(byte[] input, ref byte str_out);

        //获取蓝牙状态
        [DllImport("sbcble.dll", EntryPoint = "Getbluethstate", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Getbluethstate();

        //adpcm解码
        [DllImport("sbcble.dll", EntryPoint = "adpcm_decoder", CallingConvention = CallingConvention.Cdecl)]
        public static extern void adpcm_decoder(byte[] input, ref byte str_out);

        #endregion
        #region  STB_WIN_VC.h
        //sdk初始化
        [DllImport("STB_WIN_VC.dll", EntryPoint = "stb_app_init", CallingConvention = CallingConvention.StdCall)]
        public static extern int stb_app_init([MarshalAs(UnmanagedType.LPStr)] string appid);

        //反初始化
        [DllImport("STB_WIN_VC.dll", EntryPoint = "stb_app_deinit", CallingConvention = CallingConvention.StdCall)]
        public static extern int stb_app_deinit();

        //事件回调
        [DllImport("STB_WIN_VC.dll", EntryPoint = "stb_app_event_callback_register", CallingConvention = CallingConvention.StdCall)]
        public static extern int stb_app_event_callback_register(stb_event_callback_func callback);

        //debug打印注册
        [DllImport("STB_WIN_VC.dll", EntryPoint = "stb_app_printf_register", CallingConvention = CallingConvention.StdCall)]
        public static extern int stb_app_printf_register(stb_debug_func print_func);

        //debug打印注册
        [DllImport("STB_WIN_VC.dll", EntryPoint = "stb_app_printf_str_register", CallingConvention = CallingConvention.StdCall)]
        public static extern int stb_app_printf_str_register(stb_debug_only_str_func print_func);

        //数据转发（发往设备）注册
        [DllImport("STB_WIN_VC.dll", EntryPoint = "stb_app_send_data_to_device_register", CallingConvention = CallingConvention.StdCall)]
        public static extern int stb_app_send_data_to_device_register(stb_data_send_to_device send_func);

        //数据转发（设备接收）
        [DllImport("STB_WIN_VC.dll", EntryPoint = "stb_app_recv_data_from_device", CallingConvention = CallingConvention.StdCall)]
        public static extern int stb_app_recv_data_from_device(byte[] data, uint len);

        //开启鉴权（会与服务器通讯）
        [DllImport("STB_WIN_VC.dll", EntryPoint = "stb_app_start_identify", CallingConvention = CallingConvention.StdCall)]
        public static extern int stb_app_start_identify();

        //获取token（用于部分硬件能力支持，无硬件支持则无需调用）
        [DllImport("STB_WIN_VC.dll", EntryPoint = "stb_app_get_token_async", CallingConvention = CallingConvention.StdCall)]
        public static extern int stb_app_get_token_async();

        //设备状态设置（用于部分硬件能力支持，无需此能力硬件则无需调用）
        [DllImport("STB_WIN_VC.dll", EntryPoint = "stb_app_set_device_connect_status", CallingConvention = CallingConvention.StdCall)]
        public static extern int stb_app_set_device_connect_status(byte status);

        //停止鉴权
        [DllImport("STB_WIN_VC.dll", EntryPoint = "stb_app_stop_identify", CallingConvention = CallingConvention.StdCall)]
        public static extern int stb_app_stop_identify();
        #endregion

        /// <summary>
        /// Hands the buffer unchanged to dataGetInfo subscribers. When nobody is subscribed,
        /// nothing happens.
        /// </summary>
        protected virtual void onDataGetInfo(byte[] recinf)
        {
            if (dataGetInfo != null)
                dataGetInfo(recinf);
        }

        /// <summary>
        /// Hands the command bytes unchanged to cmdGetInfo subscribers. When nobody is subscribed,
        /// nothing happens.
        /// </summary>
        protected virtual void onCmdGetInfo(byte[] cmdinf)
        {
            if (cmdGetInfo != null)
                cmdGetInfo(cmdinf);
        }

        /// <summary>
        /// 加密算法CBC加密
        /// </summary>
        /// <param name="encryString">用于加密的字符串</param>
        /// <param name="secretKey">密匙</param>
        /// <param name="iv">偏移量</param>
        public void EncryptionCBC(string encryString, string secretKey, string iv)
        {
            // Key and IV are the UTF-8 bytes of the given strings, so their byte lengths must be
            // valid for AES. The key needs 16, 24 or 32 bytes and the IV 16, otherwise assigning
            // them throws CryptographicException. For example, a 16-character ASCII key selects
            // AES-128, while non-ASCII characters take more than one byte each.
            byte[] rs;
            using (var aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(secretKey);
                //设置加密算法模式为cbc
                aes.Mode = CipherMode.CBC;
                //设置填充模式
                aes.Padding = PaddingMode.PKCS7;
                //设置偏移量
                aes.IV = Encoding.UTF8.GetBytes(iv);
                //根据设置的参数创建加密对象。
                ICryptoTransform encryptor = aes.CreateEncryptor();
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        // Disposing the writer flushes it and closes the CryptoStream, which
                        // writes the final PKCS7-padded block. That is why ToArray is read only
                        // after this block ends. MemoryStream.ToArray still works after the stream
                        // has been closed. The writer encodes the text as UTF-8 without a
                        // byte-order mark.
                        using (StreamWriter sw = new StreamWriter(cs))
                        {
                            //先向CryptoStream写入加密数据
                            sw.Write(encryString);
                        }
                        //再把加密数据写入到ms
                        rs = ms.ToArray();
                    }
                }
            }
            //将加密字节数组转成Base64字符串
            var res = Convert.ToBase64String(rs);
            // With PKCS7 the ciphertext length is the input length rounded up to the next multiple
            // of 16, and a full extra block is added when the input is already a multiple. So 30
            // bytes become 32 and 32 become 48. The 32-byte case Base64-encodes to 44 characters,
            // which is what lands in rs_password_str.
            rs_password_str = res;
            Console.WriteLine($"\n加密：{res}");
        }

        /// <summary>
        /// Mirrors EncryptionCBC with the same key/IV rules. Convert.FromBase64String throws
        /// FormatException on malformed input, and a wrong key or damaged ciphertext usually fails
        /// the padding check with CryptographicException. The method returns nothing: its only
        /// effect is the call below.
        /// </summary>
        public void DecryptionCBC(string decryString, string secretKey, string iv)
        {
            string result = string.Empty;
            Console.WriteLine($"开始解密：{result}");
            using (var aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(secretKey);
                //设置加密算法模式为cbc
                aes.Mode = CipherMode.CBC;
                //设置填充模式
                aes.Padding = PaddingMode.PKCS7;
                //设置偏移量
                aes.IV = Encoding.UTF8.GetBytes(iv);
                //根据设置的参数创建解密对象
                var decryptor = aes.CreateDecryptor();

                // The reader decrypts block by block as ReadToEnd pulls data, and the padding is
                // removed and checked when the last block is reached.
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(decryString)))
                {
                    using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader sw = new StreamReader(cs))
                        {
                            result = sw.ReadToEnd();
                        }
                    }
                }
            }
            Console.WriteLine("\n解密完成");
            Console.WriteLine($"长度：{result.Length}");
            // Length is counted in UTF-16 characters. Any other length is decoded and then dropped
            // without effect. A 30-character ASCII secret is 30 bytes, which encrypts to 32 bytes
            // and travels as 44 Base64 characters.
            if (result.Length == 30)
            {
                setrsDeviceSecretUSB(result);
            }
        }

        int rep;

        /// <summary>
        /// Reads five keys from the Information section, passing null as the default. A field is
        /// replaced only when its key yields a non-empty string, so a missing key leaves the
        /// in-memory value as it was. PID and SECPID, which saveMouseConfig writes, are not read
        /// here.
        /// </summary>
        static void getMouseconfig()
        {
            // Application.UserAppDataPath is a per-user folder derived from the application's
            // company, product and version. AppendAllText creates logdebug.txt on its first write
            // and appends on later ones.
            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "getMouseconfig...\n");
            string mac_infinfo = IniFunc.getString("Information", "MAC", null, filename_config);
            string bat_infinfo = IniFunc.getString("Information", "BAT", null, filename_config);
            string brand_infinfo = IniFunc.getString("Information", "BRAND", null, filename_config);
            string cpi_infinfo = IniFunc.getString("Information", "CPI", null, filename_config);
            string cpilist_infinfo = IniFunc.getString("Information", "CPILIST", null, filename_config);
            
            if (mac_infinfo != null && mac_infinfo.Length > 0)
            {
                File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", mac_infinfo + "getMouseconfig...\n");
                info_mac_str = mac_infinfo;
            }
            if (bat_infinfo != null && bat_infinfo.Length > 0)
            {
                info_bat_str = bat_infinfo;
            }
            if (brand_infinfo != null && brand_infinfo.Length > 0)
            {
                info_brand_str = brand_infinfo;
            }
            if (cpi_infinfo != null && cpi_infinfo.Length > 0)
            {
                info_cpi_str = cpi_infinfo;
            }
            if (cpilist_infinfo != null && cpilist_infinfo.Length > 0)
            {
                info_cpilist_str = cpilist_infinfo;
            }
        }

        /// <summary>
        /// Writes only non-empty fields, so an empty in-memory value never blanks a key already
        /// stored. Every field read here must be non-null, because Length is read without a null
        /// check.
        /// </summary>
        static void saveMouseConfig()
        {
            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "saveMouseConfig...\n");
            if (info_mac_str.Length > 0)
            {
                IniFunc.writeString("Information", "MAC", info_mac_str, filename_config);
            }
            if (info_bat_str.Length > 0)
            {
                IniFunc.writeString("Information", "BAT", info_bat_str, filename_config);
            }
            if (info_brand_str.Length > 0)
            {
                IniFunc.writeString("Information", "BRAND", info_brand_str, filename_config);
            }
            if (info_cpi_str.Length > 0)
            {
                IniFunc.writeString("Information", "CPI", info_cpi_str, filename_config);
            }
            if (info_cpilist_str.Length > 0)
            {
                IniFunc.writeString("Information", "CPILIST", info_cpilist_str, filename_config);
            }
            // PID and SECPID are written from rs_pid_str and rs_secret_str, alongside the mouse
            // details, into the same Information section.
            if (rs_pid_str.Length > 0)
            {
                IniFunc.writeString("Information", "PID", rs_pid_str, filename_config);
            }
            if (rs_secret_str.Length > 0)
            {
                IniFunc.writeString("Information", "SECPID", rs_secret_str, filename_config);
            }
        }

        /// <summary>
        /// Only logs. Suspend and Resume each add a second log line, and other modes such as
        /// StatusChange leave just the first entry.
        /// </summary>
        private static void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "SystemEvents_PowerModeChanged...\n");
            switch (e.Mode)
            {
                case Microsoft.Win32.PowerModes.Suspend:
                    Console.WriteLine("power sleep\n");
                    File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "SystemEvents_PowerModeChanged11...\n");
                    break;
                case Microsoft.Win32.PowerModes.Resume:
                    File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "SystemEvents_PowerModeChanged22...\n");
                    break;
            }
        }

        /// <summary>
        /// The initusb guard creates the lists and subscribes the handlers only once, so repeated
        /// calls do not add duplicate handlers. Later calls just reset deviceIndex and rescan.
        /// </summary>
        private static void InitializeUSB()
        {
            if (!initpower)
                initpower = true;
            if (initusb == false)
            {
                usbDevices = new CyUSB.USBDeviceList(CyConst.DEVICES_HID);
                usbDevices.DeviceAttached += new EventHandler(UsbDevices_DeviceAttached);
                usbDevices.DeviceRemoved += new EventHandler(UsbDevices_DeviceRemoved);

                usbDevices_back = new CyUSB.USBDeviceList(CyConst.DEVICES_HID);
                usbDevices_back.DeviceAttached += new EventHandler(UsbDevices_DeviceAttached);
                usbDevices_back.DeviceRemoved += new EventHandler(UsbDevices_DeviceRemoved);
                initusb = true;
            }
            // Stays -1 when no scan finds a matching vendor/product pair.
            deviceIndex = -1;
            GetConnectedDevices();
        }

        //push_data
        public void senddatapcm()
        {
            // The batch stays busy until the receiver has finished with it.
            if (m_back_dataget != null)
            {
                // The continuation clears data_deal whether the task completes, faults or is
                // cancelled, because no TaskContinuationOptions filter it. This runs on the thread
                // started in waveSource_DataAvailable.
                m_back_dataget(data_pcm_base64).ContinueWith(t => data_deal = false);
            }
            else
            {
                // With no receiver the busy flag is cleared at once, so a later batch can start a
                // new send.
                data_deal = false;
            }
        }

        //录音回调
        private void waveSource_DataAvailable(object sender, WaveInEventArgs e)
        {
            // Subscribers see every buffer, even when nobody pushes batches. The early return
            // below stops only the batching.
            onDataGetInfo(e.Buffer);
            //回传数据
            if (m_back_dataget == null)
                return;

            // Copies 3200 bytes, which at 16 kHz, 16-bit mono is 100 ms of audio, the buffer size
            // WaveInEvent uses at its default 100 ms buffer length. e.Buffer must hold at least
            // that much, and s13_sum at least 6400 bytes. Count 0 writes at offset 0 and count 1
            // at offset 3200.
            Array.Copy(e.Buffer, 0, s13_sum, count_send_data * 3200, 3200);

            count_send_data += 1;
            // Every second buffer completes a 6400-byte, 200 ms batch, which Base64-encodes to
            // 8536 characters.
            if (count_send_data == 2)
            {
                count_send_data = 0;
                data_pcm_base64 = Convert.ToBase64String(s13_sum);
                // A batch completed while a send is still busy is not sent on its own, but it
                // still replaces data_pcm_base64, which the pending thread may read.
                if (m_back_dataget != null && !data_deal)
                {
                    File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", DateTime.Now.ToString("HH:mm:ss.fff") + e.Buffer.Length + "the length is....\n");
                    // The flag is set before the thread starts, so the next callback already sees
                    // the send as busy.
                    data_deal = true;
                    Thread send_thread = new Thread(senddatapcm);
                    send_thread.Start();
                }
            }
            // Reached only when m_back_dataget is set, because of the early return above.
            rec_work = true;
        }

        //开始录音
        public void StartRec()
        {
            // Takes the first wave-in device whose product name contains one of the listed
            // substrings. If none matches, needmic stays false and the method returns without
            // creating a recorder.
            needmic = false;
            int waveInDevices = WaveIn.DeviceCount;
            int wavetype = 0;
            if (waveInDevices > 0)
            {
                for (int waveInDevice = 0; waveInDevice < waveInDevices; waveInDevice++)
                {
                    WaveInCapabilities deviceInfo = WaveIn.GetCapabilities(waveInDevice);
                    string product_name = deviceInfo.ProductName;
                    // String.Contains is ordinal and case-sensitive here, so "MOUSE" or "ai" would
                    // not match. The name of a non-matching device is printed before the next one
                    // is checked.
                    if (product_name.Contains("mouse") || product_name.Contains("Mouse") || product_name.Contains("AI") || product_name.Contains("Telink"))
                    {
                        wavetype = waveInDevice;
                        needmic = true;
                        break;
                    }
                    Console.WriteLine(product_name);
                }
            }
            if (needmic == false)
                return;

            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", needmic + "needmic123...\n");
            try
            {
                waveSource = new WaveInEvent();
                waveSource.DeviceNumber = wavetype;
                // Fixes the format at 16000 Hz, 16 bits, mono, which the 3200-byte batching in
                // waveSource_DataAvailable depends on. WaveInEvent delivers data only after
                // StartRecording is called on waveSource.
                waveSource.WaveFormat = new WaveFormat(16000, 16, 1);
                waveSource.DataAvailable += new EventHandler<WaveInEventArgs>(waveSource_DataAvailable);
            }
            catch (System.Exception ex)
            {
                // Callers receive a plain Exception carrying only the original message. The
                // original exception type and stack trace are not kept.
                throw new Exception(ex.Message);
            }
        }

        //停止录音
        public static void StopRec()
        {
            // With no recorder this does nothing, so calling it again has no effect.
            if (waveSource != null)
            {
                // The recorder is stopped and its device closed before the reference is dropped.
                // isstart_record is reset only when a recorder existed.
                waveSource.Dispose();
                waveSource = null;
                isstart_record = false;
            }
        }
        

        /// <summary>
        /// First reads usbDevices_back to set myHidDeviceback for the first group. It then reads
        /// usbDevices to set the command handle myHidDevice and the info handle myHidDeviceInfo. If
        /// myHidDevice is still null, it tries the zh, by, AOC, YX and ROB scans in that order, and
        /// each one runs only while the previous ones left myHidDevice null. Handles from an
        /// earlier scan are kept when no entry replaces them.
        /// </summary>
        static void GetConnectedDevices()
        {
            foreach (CyUSB.USBDevice MyUsbDevice in usbDevices_back)
            {
                if (((MyUsbDevice.VendorID == VID) && (MyUsbDevice.ProductID == PID)) || ((MyUsbDevice.VendorID == VID_tlw) && (MyUsbDevice.ProductID == PID_tlw)) || ((MyUsbDevice.VendorID == VID_tlw1) && (MyUsbDevice.ProductID == PID_tlw1)))
                {
                    // hs_type is set here but never cleared, so it stays true across rescans once
                    // this product has been seen.
                    if (MyUsbDevice.ProductID == PID_tlw)
                        hs_type = true;
                    deviceIndex = usbDevices_back.DeviceIndex(MyUsbDevice);
                    if (MyUsbDevice.Path != null)
                    {
                        // The interface is picked by substrings of the device path ("mi_"
                        // interface number, "col" collection). If several entries of one device
                        // match, the last one enumerated wins. The handle it replaces is disposed
                        // first, unless a rescan of the same list finds that same handle again.
                        if (MyUsbDevice.Path.IndexOf("col05") > -1)
                        {
                            // This is a reference comparison. A rescan that finds the same object
                            // in the same list keeps the handle open instead of disposing it.
                            if (myHidDeviceback != null && myHidDeviceback != MyUsbDevice)
                            {
                                myHidDeviceback.Dispose();
                            }
                            myHidDeviceback = MyUsbDevice as CyUSB.CyHidDevice;
                            // Only this back-list pass sets type_mouse and have_hid for the first
                            // group. The usbDevices pass below assigns handles without touching
                            // them.
                            type_mouse = 2;
                            have_hid = 2;
                            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "GetConnectedDevices_hs...\n");
                        }
                        if (MyUsbDevice.Path.IndexOf("mi_04") > -1 && MyUsbDevice.Path.IndexOf("col02") > -1)
                        {
                            if (myHidDeviceback != null && myHidDeviceback != MyUsbDevice)
                            {
                                myHidDeviceback.Dispose();
                            }
                            myHidDeviceback = MyUsbDevice as CyUSB.CyHidDevice;
                            type_mouse = 2;
                            have_hid = 2;
                            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "GetConnectedDevices_hs...\n");
                        }
                        if (MyUsbDevice.Path.IndexOf("mi_01") > -1 && MyUsbDevice.Path.IndexOf("col01") > -1)
                        {
                            if (myHidDeviceback != null && myHidDeviceback != MyUsbDevice)
                            {
                                myHidDeviceback.Dispose();
                            }
                            myHidDeviceback = MyUsbDevice as CyUSB.CyHidDevice;
                            type_mouse = 2;
                            have_hid = 2;
                            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "GetConnectedDevices_hs...\n");
                        }
                        // A path with no "col" segment marks an interface exposing a single
                        // top-level collection.
                        if (MyUsbDevice.Path.IndexOf("mi_01") > -1 && MyUsbDevice.Path.IndexOf("col") < 0)
                        {
                            if (myHidDeviceback != null && myHidDeviceback != MyUsbDevice)
                            {
                                myHidDeviceback.Dispose();
                            }
                            myHidDeviceback = MyUsbDevice as CyUSB.CyHidDevice;
                            type_mouse = 2;
                            have_hid = 2;
                            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "GetConnectedDevices_hs...\n");
                        }
                    }
                }
            }

            foreach (CyUSB.USBDevice MyUsbDevice in usbDevices)
            {
                if (((MyUsbDevice.VendorID == VID) && (MyUsbDevice.ProductID == PID)) || ((MyUsbDevice.VendorID == VID_tlw) && (MyUsbDevice.ProductID == PID_tlw)) || ((MyUsbDevice.VendorID == VID_tlw1) && (MyUsbDevice.ProductID == PID_tlw1)))
                {
                    deviceIndex = usbDevices.DeviceIndex(MyUsbDevice);
                    if (MyUsbDevice.Path != null)
                    {
                        // In this list, mi_00 with col03, mi_01 with col01, and mi_01 without a
                        // collection go to myHidDevice. Any col05 entry, and mi_04 with col02, go
                        // to myHidDeviceInfo. For example, a path containing "mi_04&col02" ends up
                        // as the info handle here but as myHidDeviceback in the pass above.
                        if (MyUsbDevice.Path.IndexOf("mi_00") > -1 && MyUsbDevice.Path.IndexOf("col03") > -1)
                        {
                            if (myHidDevice != null && myHidDevice != MyUsbDevice)
                            {
                                myHidDevice.Dispose();
                            }
                            myHidDevice = MyUsbDevice as CyUSB.CyHidDevice;
                        }
                        if (MyUsbDevice.Path.IndexOf("col05") > -1)
                        {
                            if (myHidDeviceInfo != null && myHidDeviceInfo != MyUsbDevice)
                            {
                                myHidDeviceInfo.Dispose();
                            }
                            myHidDeviceInfo = MyUsbDevice as CyUSB.CyHidDevice;
                        }
                        if (MyUsbDevice.Path.IndexOf("mi_04") > -1 && MyUsbDevice.Path.IndexOf("col02") > -1)
                        {
                            if (myHidDeviceInfo != null && myHidDeviceInfo != MyUsbDevice)
                            {
                                myHidDeviceInfo.Dispose();
                            }
                            myHidDeviceInfo = MyUsbDevice as CyUSB.CyHidDevice;
                        }
                        if (MyUsbDevice.Path.IndexOf("mi_01") > -1 && MyUsbDevice.Path.IndexOf("col01") > -1)
                        {
                            if (myHidDevice != null && myHidDevice != MyUsbDevice)
                            {
                                myHidDevice.Dispose();
                            }
                            myHidDevice = MyUsbDevice as CyUSB.CyHidDevice;
                        }
                        if (MyUsbDevice.Path.IndexOf("mi_01") > -1 && MyUsbDevice.Path.IndexOf("col") < 0)
                        {
                            if (myHidDevice != null && myHidDevice != MyUsbDevice)
                            {
                                myHidDevice.Dispose();
                            }
                            myHidDevice = MyUsbDevice as CyUSB.CyHidDevice;
                        }
                    }
                }
            }

            // Each fallback scan is gated separately on myHidDevice, so a later scan is skipped as
            // soon as an earlier one sets it.
            if (myHidDevice == null)
            {
                File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "GetConnectedDevices_zh...\n");
                GetConnectedDevices_zh();
            }
            if (myHidDevice == null)
            {
                File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "GetConnectedDevices_by...\n");
                GetConnectedDevices_by();
            }
            if (myHidDevice == null)
            {
                File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "GetConnectedDevices_lanralin...\n");
                // The log entry names LANRALIN while the method called is GetConnectedDevices_AOC.
                GetConnectedDevices_AOC();
            }
            if (myHidDevice == null)
            {
                File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "GetConnectedDevices_YX...\n");
                GetConnectedDevices_YX();
            }
            if (myHidDevice == null)
            {
                File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "GetConnectedDevices_ROB...\n");
                GetConnectedDevices_ROB();
            }
        }

        /// <summary>
        /// In the back list, a matching mi_04 path sets myHidDeviceback and hs_type. In the main
        /// list, mi_03 becomes the command handle and mi_04 the info handle, and only the mi_03
        /// match sets type_mouse to 1 and have_hid to 2.
        /// </summary>
        static void GetConnectedDevices_zh()
        {
            foreach (CyUSB.USBDevice MyUsbDevice in usbDevices_back)
            {
                if (((MyUsbDevice.VendorID == VID_zh) && (MyUsbDevice.ProductID == PID_zh)))
                {
                    deviceIndex = usbDevices_back.DeviceIndex(MyUsbDevice);
                    if (MyUsbDevice.Path != null && MyUsbDevice.Path.IndexOf("mi_04") > -1)
                    {
                        if (myHidDeviceback != null && myHidDeviceback != MyUsbDevice)
                        {
                            myHidDeviceback.Dispose();
                        }
                        hs_type = true;
                        myHidDeviceback = MyUsbDevice as CyUSB.CyHidDevice;
                    }
                }
            }

            foreach (CyUSB.USBDevice MyUsbDevice in usbDevices)
            {
                if (((MyUsbDevice.VendorID == VID_zh) && (MyUsbDevice.ProductID == PID_zh)))
                {
                    deviceIndex = usbDevices.DeviceIndex(MyUsbDevice);
                    if (MyUsbDevice.Path != null)
                    {
                        if (MyUsbDevice.Path.IndexOf("mi_03") > -1)
                        {
                            if (myHidDevice != null && myHidDevice != MyUsbDevice)
                            {
                                myHidDevice.Dispose();
                            }
                            myHidDevice = MyUsbDevice as CyUSB.CyHidDevice;
                            type_mouse = 1;
                            have_hid = 2;
                        }
                        if (MyUsbDevice.Path.IndexOf("mi_04") > -1)
                        {
                            if (myHidDeviceInfo != null && myHidDeviceInfo != MyUsbDevice)
                            {
                                myHidDeviceInfo.Dispose();
                            }
                            myHidDeviceInfo = MyUsbDevice as CyUSB.CyHidDevice;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Both lists are filtered on mi_03, so myHidDeviceback and myHidDevice come from the same
        /// interface number in different lists. myHidDeviceInfo is not set by this scan.
        /// </summary>
        static void GetConnectedDevices_ROB()
        {
            foreach (CyUSB.USBDevice MyUsbDevice in usbDevices_back)
            {
                if (((MyUsbDevice.VendorID == VID_ROB) && (MyUsbDevice.ProductID == PID_ROB)))
                {
                    deviceIndex = usbDevices_back.DeviceIndex(MyUsbDevice);
                    if (MyUsbDevice.Path != null && MyUsbDevice.Path.IndexOf("mi_03") > -1)
                    {
                        if (myHidDeviceback != null && myHidDeviceback != MyUsbDevice)
                        {
                            myHidDeviceback.Dispose();
                        }
                        myHidDeviceback = MyUsbDevice as CyUSB.CyHidDevice;
                    }
                }
            }

            foreach (CyUSB.USBDevice MyUsbDevice in usbDevices)
            {
                if (((MyUsbDevice.VendorID == VID_ROB) && (MyUsbDevice.ProductID == PID_ROB)))
                {
                    deviceIndex = usbDevices.DeviceIndex(MyUsbDevice);
                    if (MyUsbDevice.Path != null )
                    {
                        if (MyUsbDevice.Path.IndexOf("mi_03") > -1)
                        {
                            if (myHidDevice != null && myHidDevice != MyUsbDevice)
                            {
                                myHidDevice.Dispose();
                            }
                            myHidDevice = MyUsbDevice as CyUSB.CyHidDevice;
                            // type_mouse marks the detected family: 1 is the zh family, 2 the first
                            // group, 3 by, 4 LANRALIN, 5 YX, 6 the PC fallback and 7
                            // this one.
                            type_mouse = 7;
                            have_hid = 2;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only usbDevices is scanned, and myHidDeviceback and myHidDeviceInfo are left unchanged.
        /// </summary>
        static void GetConnectedDevices_YX()
        {
            foreach (CyUSB.USBDevice MyUsbDevice in usbDevices)
            {
                if (((MyUsbDevice.VendorID == VID_YX) && (MyUsbDevice.ProductID == PID_YX)))
                {
                    deviceIndex = usbDevices.DeviceIndex(MyUsbDevice);
                    if (MyUsbDevice.Path != null)
                    {
                        // The identifier is the 8 characters starting 8 past "col", followed by
                        // "0000", giving 12 characters. For a path segment "col01#7&12345678&0"
                        // the result is "123456780000". The path must have at least x + 16
                        // characters, otherwise Substring throws ArgumentOutOfRangeException. When
                        // "col" is missing, x is -1 and the slice starts at index 7.
                        int x = MyUsbDevice.Path.IndexOf("col");
                        info_mac_str = MyUsbDevice.Path.Substring(x + 8, 8) + "0000";
                        myHidDevice = MyUsbDevice as CyUSB.CyHidDevice;
                        type_mouse = 5;
                        have_hid = 2;
                    }
                }
            }
        }

        /// <summary>
        /// Derives a 12-character identifier from the BIOS serial number reported by wmic. It is
        /// run through cmd with no window and the output captured. It sets type_mouse to 6 and
        /// have_hid to 2 only when a non-empty serial comes back. GetConnectedDevices does not call
        /// it.
        /// </summary>
        static void GetConnectedDevices_PC()
        {
            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "GetConnectedDevices_PC...\n");
            ProcessStartInfo start = new ProcessStartInfo("cmd.exe");
            start.FileName = "cmd.exe";
            start.Arguments = "/c wmic bios get serialnumber";
            start.UseShellExecute = false;      // 是否使用系统外壳程序启动进程
            start.CreateNoWindow = true;    // 是否在新窗口中启动该进程的值 （不显示程序窗口）  
            start.RedirectStandardOutput = true;    // 从调用进程的写入流 中 读取 输出信息
            using (Process pro = Process.Start(start))
            {
                using (StreamReader reader = pro.StandardOutput)
                {
                    //读取运行后的结果
                    string result = reader.ReadToEnd();
                    Console.Write(result);
                    // Removes line breaks, every space (including any inside the serial) and the
                    // "SerialNumber" header word, leaving only the serial characters.
                    String str = result.Replace("\r", "");
                    str = str.Replace("\n", "");
                    str = str.Replace(" ", "");
                    str = str.Replace("SerialNumber", "");
                    int strlength = str.Length;
                    if (strlength > 0)
                    {
                        type_mouse = 6;
                        have_hid = 2;
                        // A serial of 12 or more characters keeps its last 12. A 15-character
                        // serial drops its first 3.
                        if (strlength >= 12)
                        {
                            info_mac_str = str.Substring(strlength - 12, 12);
                        }
                        else
                        {
                            // Shorter serials are right-padded with zeros up to 12 characters.
                            // "ABC123" has length 6, takes "000000000000".Substring(6) = "000000",
                            // and becomes "ABC123000000".
                            info_mac_str = str + "000000000000".Substring(strlength);
                        }
                    }
                    // When wmic returns nothing usable, info_mac_str keeps its earlier value, and
                    // that value is what gets logged.
                    File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", info_mac_str + "info_mac_strGetConnectedDevices_PC...\n");
                }

                // Output is read to the end before waiting for exit. Waiting first could block if
                // the child filled the redirected output pipe and stalled on its next write.
                pro.WaitForExit();
            }
        }
    }
}
