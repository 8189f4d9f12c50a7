/*
 * Connects the mouse hardware to a host that drives it through async methods taking dynamic input.
 * setUSBCMDTestCallback stores the status callback and, on its first call, sets up the SDK,
 * registers connect, disconnect and message listeners and starts a three-second timer. The
 * listeners record the attached device in shared static fields. They also parse JSON device
 * messages into serial, version and DPI text, and turn button events into command strings handed
 * to m_back_cmdget. Each timer tick compares those fields with marker files to decide the reported
 * connection state, sending changes through testconnectack on a separate thread. initAIUSB starts
 * transfer threads, recording and the STB channel, whose outgoing data STB_SendDataToDevice frames
 * into 20-byte USB reports; releaseAIUSB stops them again.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NAudio.Wave;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using System.Timers;
using System.Linq;
using CyUSB;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
namespace elecUSBMouse
{
    public partial class MOUSEUSB
    {
        /// <summary>
        /// Handles every JSON text message from the device message listener. Each branch is chosen
        /// by a plain substring test on the raw text, not by parsing first, so a message containing
        /// several keys (for example both "deviceSN" and "index") runs every matching branch in
        /// order. Results go only into static fields and m_back_cmdget. device_id is not read; the
        /// microphone calls use deveice_id_str stored by onBYconcall.
        /// </summary>
        public static void onBymessagecall(string device_id,string b)
        {
            if (b.Contains("deviceSN"))
            {
                if(by_type == 1)
                {
                    // For by_type 1 the MAC text keeps chars 2-5 of "sn" and appends the two
                    // digits at 6-7 minus one. Example: sn "AB123407..." gives endStr "1234",
                    // homeStr "07", addvalue 6 and info_mac_str "12346000000". int.Parse throws if
                    // those two chars are not digits, and Substring throws if sn is shorter than 8
                    // chars.
                    string number = ((JObject)JsonConvert.DeserializeObject(b))["sn"].ToString();
                    File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", number + "deviceSN ....\n");
                    string homeStr = number.Substring(6, 2);
                    string endStr = number.Substring(2, 4);
                    int addvalue = int.Parse(homeStr) - 1;
                    info_mac_str = endStr + addvalue.ToString()+"000000";
                }
                if (by_type == 0)
                {
                    // For by_type 0 the six chars from index 2 are kept and six zeros appended, so
                    // "AB123456..." becomes "123456000000".
                    info_mac_str = ((JObject)JsonConvert.DeserializeObject(b))["sn"].ToString().Substring(2, 6) + "000000";
                }
            }
            if (b.Contains("dongleVersion"))
            {
                // Replaces the default text held in info_version_str.
                info_version_str = ((JObject)JsonConvert.DeserializeObject(b))["version"].ToString();
            }
            if (b.Contains("deviceAllDpi"))
            {
                JObject jObject = (JObject)JsonConvert.DeserializeObject(b);
                JArray jsonArray = jObject["values"].ToObject<JArray>();
                // currentLevel must hold an integer index into "values"; an index past the array
                // end throws. Example: values [800,1600,3200] with currentLevel "1" sets
                // info_cpi_str to "1600" and info_cpilist_str to "800,1600,3200," with a trailing
                // comma.
                int currentIndex = int.Parse(((string)jObject["currentLevel"]).ToString());
                info_cpi_str = jsonArray[currentIndex].ToString();
                string arrcpi = "";
                foreach (var jToken in jsonArray)
                {
                    Console.WriteLine(jToken.ToString());
                    arrcpi += jToken.ToString() + ",";
                }
                info_cpilist_str = arrcpi;
            }
            if (b.Contains("index"))
            {
                // Any message containing "index" must also carry "status", or ToString on the
                // missing token throws. Both values are compared as text, so a JSON number 103 and
                // a string "103" match alike.
                JObject jObject = (JObject)JsonConvert.DeserializeObject(b);
                string button_index = jObject["index"].ToString();
                string state = jObject["status"].ToString();
                // Button 103 reacts only to status "0".
                if (button_index == "103" && state == "0")
                {
                    cmd_hexstring = "0A67FF18BC4300040101C045028A0FA5";
                    if (m_back_cmdget != null)
                    {
                        m_back_cmdget(cmd_hexstring);
                    }
                }
                // Button 100 acts on status "0" and toggles byaudio_enable, so each press flips
                // the microphone between enabled (1) and disabled (0) and forwards the matching
                // command.
                if (button_index == "100" && state == "0")
                {
                    if(byaudio_enable == false)
                    {
                        byaudio_enable = true;
                        cmd_hexstring = "0A67FF18BC3100040101C045028A0FA5";
                        setDeviceMicrophoneEnable(deveice_id_str, 1);
                    }
                    else
                    {
                        byaudio_enable = false;
                        cmd_hexstring = "0A67FF18BC3200040101C045028A0FA5";
                        setDeviceMicrophoneEnable(deveice_id_str, 0);
                    }
                    if (m_back_cmdget != null)
                    {
                        m_back_cmdget(cmd_hexstring);
                    }
                }
                // Button 104 maps status "0" and "1" to two commands. Any other status leaves
                // cmd_hexstring at its previous value, and that value is still forwarded.
                if (button_index == "104")
                {
                    if(state == "0")
                    {
                        cmd_hexstring = "0A67FF18BC2800040101C045028A0FA5";
                    }
                    if (state == "1")
                    {
                        cmd_hexstring = "0A67FF18BC2700040101C045028A0FA5";
                    }
                    if (m_back_cmdget != null)
                    {
                        m_back_cmdget(cmd_hexstring);
                    }
                }
                // Button 102 sets the microphone state directly from status: "0" disables and "1"
                // enables. It keeps byaudio_enable in step, so a later button 100 press toggles
                // from that state.
                if (button_index == "102")
                {
                    if (state == "0")
                    {
                        cmd_hexstring = "0A67FF18BC2200040101C045028A0FA5";
                        byaudio_enable = false;
                        setDeviceMicrophoneEnable(deveice_id_str, 0);
                    }
                    if (state == "1")
                    {
                        cmd_hexstring = "0A67FF18BC2100040101C045028A0FA5";
                        byaudio_enable = true;
                        setDeviceMicrophoneEnable(deveice_id_str, 1);
                    }
                    if (m_back_cmdget != null)
                    {
                        m_back_cmdget(cmd_hexstring);
                    }
                }
                // Button 96 forwards its command for any status.
                if (button_index == "96")
                {
                    cmd_hexstring = "0A67FF18BC4200040101C045028A0FA5";
                    if (m_back_cmdget != null)
                    {
                        m_back_cmdget(cmd_hexstring);
                    }
                }
                if (button_index == "97")
                {
                    if (state == "1")
                    {
                        cmd_hexstring = "0A67FF18BC2500040101C045028A0FA5";
                    }
                    if (state == "0")
                    {
                        cmd_hexstring = "0A67FF18BC2600040101C045028A0FA5";
                    }
                    if (m_back_cmdget != null)
                    {
                        m_back_cmdget(cmd_hexstring);
                    }
                }
            }
            // The raw message is written to the console whether or not any branch matched.
            Console.WriteLine(b);
        }
        /// <summary>
        /// Receives each command string built from a button event. It is cleared by releaseAIUSB,
        /// after which button events only update cmd_hexstring.
        /// </summary>
        static private Func<object, Task<object>> m_back_cmdget = null;
        /// <summary>
        /// Called by the disconnect listener. Only b == 0 changes state: it clears the device type,
        /// sets have_hid to 1 and sets the reported status to 3, so later ticks take the
        /// disconnected branch unless myHidDevice is still set. Other values of b are only logged.
        /// </summary>
        public static void onBYdisconcall(string device_id, int b)
        {
            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", device_id + "onBYdisconcall....\n");
            if (b == 0)
            {
                have_hid = 1;
                type_mouse = -1;
                statsu_connetc_usb = 3;
                // Reported at once rather than on the next tick; because statsu_connetc_usb is
                // already 3, the timer does not report this failure again.
                if (m_back_usbaddremove != null)
                {
                    testconnectack("connected_fail");
                }
            }
        }
        /// <summary>
        /// Called by the connect listener. Setting type_mouse to 7 makes OnTimedEvent treat the
        /// device as connected and makes initAIUSB return success without a HID device. b selects
        /// by_type, which decides how a later "deviceSN" message becomes info_mac_str; values other
        /// than 0 or 1 keep the previous by_type.
        /// </summary>
        public static void onBYconcall(string device_id,int b)
        {
            deveice_id_str = device_id;
            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", device_id + "onBYconcall....\n");
            int slat_cnt = getConnectedDeviceCount();
            type_mouse = 7;
            have_hid = 2;
            // The device id with dashes removed stands as the MAC text; a later "deviceSN" message
            // overwrites it.
            info_mac_str = device_id.Replace("-", "");
            if (b == 1)
            {
                by_type = 1;
            }
            if(b == 0)
            {
                by_type = 0;
            }
            // Requests the serial number using the id just stored in deveice_id_str.
            getDeviceSN(deveice_id_str);
            IntPtr deviceNamePtr = getDeviceName(device_id);
            // getDeviceName returns a native pointer, read here as an ANSI C string.
            Console.WriteLine(Marshal.PtrToStringAnsi(deviceNamePtr));
        }
        private static Func<object, Task<object>> m_back_lotAuth = null;
        /// <summary>
        /// Set by setUSBCMDTestCallback and not cleared by releaseAIUSB. Every connection report is
        /// gated on it being non-null.
        /// </summary>
        private static Func<object, Task<object>> m_back_usbaddremove = null;
        private static Func<object, Task<object>> m_back_usbaddlog = null;
        /// <summary>
        /// Entry point the host calls first. The callback is replaced on every call. SDK setup,
        /// listener registration, the timer and the config load run only on the first call, because
        /// isstart_usb is never reset here. The body has no await, so it runs entirely on the
        /// caller's thread.
        /// </summary>
        public async Task<Object> setUSBCMDTestCallback(dynamic input)
        {
            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", Application.UserAppDataPath + "setUSBCMDTestCallback....\n");
            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "setUSBCMDTestCallback....\n");
            m_back_usbaddremove = (Func<object, Task<object>>)input.callback;
            if (!isstart_usb)
            {
                isstart_usb = true;
                Init_sbc();
                sdkInit(false);
                bycall_con = onBYconcall;
                registerDeviceConnectedCallbackListener(bycall_con);
                bycall_condis = onBYdisconcall;
                registerDeviceDisconnectedCallbackListener(bycall_condis);
                bycall_message = onBymessagecall;
                registerDeviceMessageCallbackListener(bycall_message);
                // The timer repeats until releaseAIUSB stops it, and its first tick only records
                // the time.
                SetTimer();
                getMouseconfig();
            }
            // initusb is also cleared by the timer after a long gap and by releaseAIUSB_power, so
            // this call and the timer share the job of re-running InitializeUSB.
            if (!initusb)
            {
                Console.WriteLine("setUSBCMDTestCallback123");
                InitializeUSB();
                initusb = true;
            }

            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "setUSBCMDTestCallback12....\n");
            return "success";
        }
        /// <summary>
        /// Handler registered with the STB layer in initAIUSB. The token request is issued only on
        /// the first MQTT online event, because start_gettoken is never reset here. The token and
        /// the signed URL parameters arrive as separate events and overwrite hs_token_str and
        /// hs_urlparam_str. Registration success and failure events are ignored.
        /// </summary>
        public void Cus_STB_event_callback_func(UInt32 type, string data, UInt32 data_len)
        {
            switch (type)
            {
                case STB_DYNREG_SUCCESS:
                    break;
                case STB_DYNREG_FAIL:
                    break;
                case STB_MQTT_CONNECT_ONLINE: //mqtt连接成功
                    File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "STB_MQTT_CONNECT_ONLINE....\n");
                    if (start_gettoken == false)
                    {
                        start_gettoken = true;
                        stb_app_get_token_async();
                    }
                    break;
                case STB_DM_DATA_ARRIVED_TOKEN: //数据通道数据到达 数据
                    File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "STB_DM_DATA_ARRIVED_TOKEN....\n");
                    hs_token_str = data;
                    break;
                case STB_DM_DATA_ARRIVED_PARAMS_SIGN: //数据通道数据到达 数据
                    File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "STB_DM_DATA_ARRIVED_PARAMS_SIGN....\n");
                    hs_urlparam_str = data;
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Registered as the STB print handler, so STB debug text is discarded.
        /// </summary>
        public void STB_DebugPrintStr(string str)
        {

        }
        /// <summary>
        /// Frames STB data for the device: a three-byte marker, the data, then a five-byte trailer,
        /// so the framed length is len + 8. It is split into 20-byte reports whose byte 0 is 0x05
        /// and bytes 1-17 carry framed bytes, with bytes 18-19 left zero. Returns -1 without
        /// sending when len disagrees with the array length, otherwise data.Length.
        /// </summary>
        public int STB_SendDataToDevice(byte[] data, uint len)
        {
            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", type_mouse + "STB_SendDataToDevice ...\n");
            if (data.Length != len)
            {
                return -1;
            }
            List<byte> data_change = new List<byte>();
            data_change.Add(0x2d);
            data_change.Add(0x24);
            data_change.Add(0x24);
            for (int i = 0; i < data.Length; i++)
            {
                data_change.Add(data[i]);
            }
            data_change.Add(0x24);
            data_change.Add(0x24);
            data_change.Add(0x2d);
            data_change.Add(0x00);
            data_change.Add(0x00);
            Int32 dataLen_change = data_change.ToArray().Length;
            int pack_cnt_num = 0;
            // Example: 30 data bytes give 38 framed bytes, so pack_cnt_num is 2 full chunks (34
            // bytes), and a 4-byte remainder goes in a third report. A framed length under 17
            // (data under 9 bytes) fits in one report.
            pack_cnt_num = dataLen_change / 17;
            if (dataLen_change < 17)
            {
                byte[] arr1 = new byte[20];
                arr1[0] = 0x05;
                Array.Copy(data_change.ToArray(), 0, arr1, 1, data_change.ToArray().Length);
                SendUSBDataback(arr1, 20);
            }
            else
            {
                // The same buffer is refilled for each full chunk, and each copy overwrites only
                // bytes 1-17.
                byte[] arr1 = new byte[20];
                arr1[0] = 0x05;
                arr1[19] = 0x00;
                for (int chunk_index = 0; chunk_index < pack_cnt_num; chunk_index++)
                {
                    Array.Copy(data_change.ToArray(), chunk_index * 17, arr1, 1, 17);
                    SendUSBDataback(arr1, 20);
                }
                // A 100 ms pause separates the full chunks from the remainder report.
                Thread.Sleep(100);
                //发送剩下的数据
                int tmp = dataLen_change - pack_cnt_num * 17;
                // A fresh buffer keeps bytes from the last full chunk from trailing the remainder;
                // with a 4-byte remainder, bytes 5-19 stay zero. When the framed length is an
                // exact multiple of 17, tmp is 0 and this report carries only the 0x05 header.
                arr1 = new byte[20];
                arr1[0] = 0x05;
                // The remainder starts exactly after the last chunk.
                Array.Copy(data_change.ToArray(), pack_cnt_num * 17, arr1, 1, tmp);
                SendUSBDataback(arr1, 20);
            }


            return data.Length;
        }
        // set timer and timed event for checking the USB connection
        static private void SetTimer()
        {
            // Create a timer with a three second interval.
            aTimer = new System.Timers.Timer(3000);
            // Hook up the Elapsed event for the timer. 
            aTimer.Elapsed += OnTimedEvent;
            // AutoReset makes Elapsed fire every 3 s on a thread-pool thread until the timer is
            // stopped.
            aTimer.AutoReset = true;
            aTimer.Enabled = true;
        }
        /// <summary>
        /// Acts only when a checker thread already exists. It aborts that thread, clears initusb,
        /// re-runs InitializeUSB and starts a new thread on checek_usb_connect, whose body is
        /// empty, so the new thread ends at once.
        /// </summary>
        public static void testtime()
        {
            if (tXfers_usbcheck != null)
            {
                File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "OnTimedEvent checek_usb_connect ...\n");
                tXfers_usbcheck.Abort();
                tXfers_usbcheck = null;
                initusb = false;
                InitializeUSB();
                tXfers_usbcheck = new Thread(checek_usb_connect);
                tXfers_usbcheck.Start();
            }
        }
        /// <summary>
        /// The first tick only stores its time. A later tick whose gap from the previous one
        /// exceeds 10 s clears initusb and skips all checks, so the next normal tick re-runs
        /// InitializeUSB in the connected branch. Because of integer division, a gap of 10999 ms
        /// counts as 10 and is normal; 11000 ms is the first long gap.
        /// </summary>
        static private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            var unixTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (timepos_pre != 0)
            {
                if ((unixTime - timepos_pre) / 1000 > 10)
                {
                    initusb = false;


                }
                else
                {
                    // blestart.txt takes priority over any device. While it exists the state is
                    // forced to 3, and "connected_fail" is reported only on the change from
                    // another state.
                    if (File.Exists(Application.UserAppDataPath + "\\blestart.txt"))
                    {
                        if (statsu_connetc_usb != 3)
                        {
                            if (m_back_usbaddremove != null)
                            {
                                testconnectack("connected_fail");
                                File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "usb_connected_fail....\n");
                            }
                        }
                        statsu_connetc_usb = 3;
                    }
                    else if (myHidDevice != null || type_mouse == 6 || type_mouse == 7)
                    {
                        // The device counts as connected when a HID device is held or the type is
                        // 6 or 7. "connected_success" is sent on the change into state 2. When
                        // already in state 2, an existing blestop.txt is deleted and success is
                        // reported again.
                        if (statsu_connetc_usb != 2 && m_back_usbaddremove != null)
                        {
                            testconnectack("connected_success");
                        }
                        else if (File.Exists(Application.UserAppDataPath + "\\blestop.txt"))
                        {
                            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", statsu_connetc_usb + "usbEvent31....\n");
                            File.Delete(Application.UserAppDataPath + "\\blestop.txt");
                            testconnectack("connected_success");
                        }
                        // While needfreash stays 1, a new getDeviceInfoUSB_data thread starts on
                        // every tick, one every 3 s.
                        if (needfreash == 1)
                        {
                            Thread tmp = new Thread(getDeviceInfoUSB_data);
                            tmp.Start();

                        }
                        if (!initusb)
                        {
                            InitializeUSB();
                            initusb = true;
                        }
                        // State 2 is stored after the report, so the check above fires only once
                        // per change.
                        statsu_connetc_usb = 2;
                    }
                    else
                    {
                        // With neither marker file nor device present, failure is reported once on
                        // the change into state 3.
                        if (statsu_connetc_usb != 3)
                        {
                            if (m_back_usbaddremove != null)
                            {
                                testconnectack("connected_fail");
                            }
                        }
                        statsu_connetc_usb = 3;
                        // blestop.txt is consumed here too, repeating "connected_fail".
                        if (File.Exists(Application.UserAppDataPath + "\\blestop.txt"))
                        {
                            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", statsu_connetc_usb + "usbEvent31....\n");
                            File.Delete(Application.UserAppDataPath + "\\blestop.txt");
                            testconnectack("connected_fail");
                        }
                        // startevent_add triggers a single GetConnectedDevices call and is then
                        // cleared.
                        if (startevent_add)
                        {
                            startevent_add = false;
                            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", statsu_connetc_usb + "startevent_add....\n");
                            GetConnectedDevices();
                        }
                    }
                }
            }
            // Updated on every tick, long-gap ticks included, so one long gap causes only one
            // reset.
            timepos_pre = unixTime;
        }
        public static void checek_usb_connect()
        {

        }
        /// <summary>
        /// Thread body started by testconnectack, which checks the callback for null before
        /// starting it. The task the callback returns is not awaited.
        /// </summary>
        public static void sendconnnectstatus(object status)
        {

            m_back_usbaddremove(status);
        }
        /// <summary>
        /// The status is stored in a shared field and sent on a new thread, which is handed its own
        /// status, so a second call before that thread runs does not replace it.
        /// </summary>
        public static void testconnectack(string status)
        {
            // constatus keeps the last status even when no callback is registered to receive it.
            constatus = status;
            if (m_back_usbaddremove != null)
            {
                Thread tmp = new Thread(sendconnnectstatus);
                tmp.Start(status);
            }
        }
        /// <summary>
        /// Types 5, 6 and 7 return success before the HID check. Type 4 returns success only if a
        /// HID device is held, and any other type needs myHidDevice or it returns "fail". Past
        /// these checks, each part starts once: config load and transfer thread, the info thread if
        /// the info device exists, and recording. The method has no await and completes on the
        /// caller's thread.
        /// </summary>
        public async Task<Object> initAIUSB(dynamic input)
        {
            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", type_mouse + "initAIUSB111222....\n");
            Console.WriteLine("initAIUSB123123123");
            if (type_mouse == 5)
            {
                return "success";
            }
            if (type_mouse == 6)
            {
                return "success";
            }
            if (type_mouse == 7)
            {
                return "success";
            }
            Console.WriteLine("initAIUSB123121231111");
            if (myHidDevice == null)
            {
                return "fail";
            }
            if (type_mouse == 4)
            {
                return "success";
            }
            Console.WriteLine("initAIUSB12312123133333");
            if (!bRunning)
            {
                getMouseconfig();
                bRunning = true;
                tXfers = new Thread(TransfersThread);
                tXfers.Start();
            }
            if (!bRunningInfo && myHidDeviceInfo != null)
            {
                bRunningInfo = true;
                tXfersInfo = new Thread(TransfersThreadInfo);
                tXfersInfo.Start();
            }
            //判断录音版本是不是需要启动录音 并且判断函数是否在运行
            needmic = false;
            // needmic is recomputed on every call from the first wave-in device only. The test is
            // case-sensitive apart from the two spellings of "mouse", and "AI" matches anywhere in
            // the product name.
            if (WaveIn.DeviceCount > 0)
            {
                string productName = WaveIn.GetCapabilities(0).ProductName;
                if (productName.Contains("mouse") || productName.Contains("Mouse") || productName.Contains("AI"))
                {
                    needmic = true;
                }
                Console.WriteLine(productName);
            }
            if (!isstart_record)
            {
                isstart_record = true;
                StartRec();
            }
            // The three STB handlers are registered before stb_app_init, so they are in place when
            // initialization raises events. This block has no run-once guard; every call with
            // hs_type set registers and initializes again.
            if (hs_type)
            {
                File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "STB_Init_Click....\n");
                hs_call_debug_str = STB_DebugPrintStr;
                stb_app_printf_str_register(hs_call_debug_str);
                hs_call_send = STB_SendDataToDevice;
                stb_app_send_data_to_device_register(hs_call_send);
                hs_call_event = Cus_STB_event_callback_func;
                stb_app_event_callback_register(hs_call_event);
                stb_app_init("YOUR_APP_ID");
            }
            Console.WriteLine("initAIUSB4455455");
            return "success";
        }
        private static bool activteusb_test = false;
        public static bool rec_work = false;
        /// <summary>
        /// Stops what initAIUSB started: the timer, both transfer threads, the HID references and
        /// recording, then saves the config. aTimer must already exist, so setUSBCMDTestCallback
        /// has to have run first. isstart_usb and isstart_record stay true, so later calls to
        /// setUSBCMDTestCallback or initAIUSB do not restart the timer or recording. The release
        /// callback is taken from input only after cleanup and is invoked with "success".
        /// </summary>
        public async Task<Object> releaseAIUSB(dynamic input)
        {
            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", DateTime.Now + "releaseAIUSB....\n");
            aTimer.Stop();
            m_back_release = null;
            Console.WriteLine("releaseAIUSB");
            m_back_cmdget = null;
            m_back_dataget = null;
            bRunning = false;
            if (tXfers != null && tXfers.IsAlive)
            {
                tXfers.Abort();
                tXfers = null;
            }
            bRunningInfo = false;
            if (tXfersInfo != null && tXfersInfo.IsAlive)
            {
                tXfersInfo.Abort();
                tXfersInfo = null;
            }
            myHidDevice = null;
            myHidDeviceInfo = null;
            StopRec();
            saveMouseConfig();
            m_back_release = (Func<object, Task<object>>)input.callback;
            if (m_back_release != null)
            {
                m_back_release("success");
            }
            return "success";
        }
        /// <summary>
        /// Lighter start path. It runs InitializeUSB on every call without setting initusb, and
        /// starts only the transfer thread, with no config load, info thread, recording or STB
        /// setup.
        /// </summary>
        public string initAIUSB_power()
        {
            InitializeUSB();
            if (myHidDevice == null)
            {
                return "fail";
            }
            Console.WriteLine("initAIUSB12312123133333");
            if (!bRunning)
            {

                bRunning = true;
                tXfers = new Thread(TransfersThread);
                tXfers.Start();
            }
            Console.WriteLine("initAIUSB123121244444");
            return "success";
        }
        /// <summary>
        /// Clears initusb so the timer's connected branch runs InitializeUSB again on a later tick.
        /// It stops only the main transfer thread: tXfersInfo keeps running although
        /// myHidDeviceInfo is cleared, and tXfers is nulled only when it was still alive.
        /// </summary>
        public string releaseAIUSB_power()
        {
            Console.WriteLine("releaseAIUSB");
            initusb = false;
            bRunning = false;
            if (tXfers != null)
            {
                if (tXfers.IsAlive)
                {
                    tXfers.Abort();
                    tXfers = null;
                }
            }
            myHidDevice = null;
            myHidDeviceInfo = null;
            return "success";
        }
        private static CyHidDevice myHidDevice = null;
        private static CyHidDevice myHidDeviceInfo = null;
        private static CyHidDevice myHidDeviceback = null;
        /// <summary>
        /// Unix time in milliseconds of the previous timer tick; 0 means no tick has run yet.
        /// </summary>
        private static long timepos_pre = 0;
        private static string filename_config = Application.UserAppDataPath + "\\mouse.ini";
        /// <summary>
        /// -1 means no device and is set on disconnect; onBYconcall sets 7, and initAIUSB treats 4
        /// to 7 specially.
        /// </summary>
        private static int type_mouse = -1;
        private static int hxw_get_type = 0;
        private static bool hs_type = false;
        private static bool bRunningInfo = false;
        private static bool start_gettoken = false;
        private static bool isstart_usb = false;
        private static bool isstart_power = false;
        private static bool needmic = false;
        private static int usb_read_write_data = 1;
        private static bool bRunning = false;
        private static bool startevent_add = false;
        /// <summary>
        /// True once InitializeUSB has run through the guarded paths; cleared by a long timer gap
        /// and by releaseAIUSB_power.
        /// </summary>
        private static bool initusb = false;
        private static string constatus = "";
        private static int count_send_data = 0;
        private static byte[] s13_sum = new byte[6400];
        private static bool auth_res = false;
        private static bool check_status_con = false;
        private static bool check_status_con_data = false;
        private static bool initpower = false;
        private static bool isstart_record = false;
        /// <summary>
        /// Last command built from a button event, kept between messages.
        /// </summary>
        private static string cmd_hexstring = "";
        private static string gunstr_by = "";
        private static string randomstr_by = "";
        private static string temp_cpi_value = "";
        private static Mutex mutex = new Mutex();
        /// <summary>
        /// Last connection state reported by the timer: 2 connected, 3 disconnected. Starting at 3
        /// means a present device is reported on the first tick that runs the checks.
        /// </summary>
        private static int statsu_connetc_usb = 3;
        /// <summary>
        /// 1 after a disconnect event, 2 after a connect event.
        /// </summary>
        private static int have_hid = 1;
        private static int powerstart = -1;
        /// <summary>
        /// A value of 1 makes every connected tick start a getDeviceInfoUSB_data thread.
        /// </summary>
        private static int needfreash = -1;
        private static int freashUI = -1;
        private static int powerstartcount = 0;
        private static int usb_connect_status_usb = 0;
        private static string sn_str = "";
        private static bool nomal_check = false;
        private static string secretKey_str = "";
        private static string deviceSecret_str = "";
        private static string info_sn_str = "";
        private static string info_productKey_str = "";
        private static string info_mac_str = "";
        private static string info_cpi_str = "";
        /// <summary>
        /// All DPI values from the last "deviceAllDpi" message, each followed by a comma.
        /// </summary>
        private static string info_cpilist_str = "";
        private static string info_brand_str = "1";
        private static string info_bat_str = "";
        /// <summary>
        /// Read once when the type is initialized; the fixed text is used when the environment
        /// variable is unset.
        /// </summary>
        private static string rs_pid_str = Environment.GetEnvironmentVariable("RS_PID") ?? "YOUR_PRODUCT_ID";
        private static string rs_secret_str = Environment.GetEnvironmentVariable("RS_SECRET") ?? "YOUR_SECRET";
        private static string rs_password_str = "";
        private static string rs_nonce_str = Environment.GetEnvironmentVariable("RS_NONCE") ?? "YOUR_NONCE";
        /// <summary>
        /// Reported version until a "dongleVersion" message replaces it.
        /// </summary>
        private static string info_version_str = "v1.24.05.28";
        private static string deveice_id_str = "";
        /// <summary>
        /// 0 or 1 from the connect event; selects the serial-to-MAC rule in onBymessagecall.
        /// </summary>
        private static int by_type = 0;
        /// <summary>
        /// Microphone state kept in step by buttons 100 and 102; button 100 toggles from it.
        /// </summary>
        private static bool byaudio_enable = false;
        private static string token_str = "";
        private static string rs_token_str = "";
        private static bool auth_ready = false;
        private static bool data_deal = false;
        public static WaveInEvent waveSource = null;
        private static string fileName = string.Empty;
        private static Func<object, Task<object>> m_back_dataget = null;
        private static Func<object, Task<object>> m_back_getInfo = null;
        private static Func<object, Task<object>> m_back_getToken = null;
        private static Func<object, Task<object>> m_back_getAuthStatus = null;
        private static Func<object, Task<object>> m_back_freshToken = null;
        /// <summary>
        /// Overwritten by each STB token event; hs_urlparam_str below is overwritten by each
        /// signed-parameter event.
        /// </summary>
        private static string hs_token_str = "";
        private static int get_hs_token_count = 0;
        private static string hs_urlparam_str = "";
    }
}
