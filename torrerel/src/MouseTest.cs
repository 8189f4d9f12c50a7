/*
 * Finds, connects to and listens to a BLE mouse through the Windows Runtime Bluetooth APIs, and
 * declares native decoder and SDK entry points plus the callbacks used to report results. A
 * DeviceWatcher over disconnected LE endpoints reports devices. A paired device named NMMouse or
 * VMouse, or whose name contains "AI", that is not already connected or recorded becomes id_mouse;
 * the watcher is then stopped and pair_service opens the device. Per-service state is kept in
 * parallel arrays indexed by a slot: count_service_save while a device is being set up,
 * current_id_test in some handlers. A notification longer than five bytes is reported as
 * successful authentication.
 */
using LvYeCommon;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace torrerel
{
    public partial class MouseTest
    {
        /// <summary>
        /// Decoder entry points in sbcble.dll use the Cdecl convention. The decoders take their
        /// output as a single ref byte, so native code receives a pointer to that byte and no
        /// length; the size of the memory behind it is up to the caller.
        /// </summary>
        [DllImport("sbcble.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Init_sbc();
        [DllImport("sbcble.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Sbc_decoder(byte[] input, ref byte str_out);
        [DllImport("sbcble.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Getbluethstate();
        [DllImport("sbcble.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void adpcm_decoder(byte[] input, ref byte str_out);
        /// <summary>
        /// Only one device watcher is current at a time. Every watcher handler compares its sender
        /// with this field, so events still arriving from a replaced watcher are ignored.
        /// </summary>
        private static DeviceWatcher deviceWatcher;
        private static ListViewColumnSorter lvwColumnSorter;
        /// <summary>
        /// Event codes in the 0xff range, grouped by the third byte. Some names share a value:
        /// STB_EVET_BLE_TOKEN_ID_TOKEN equals STB_DM_DATA_ARRIVED_TOKEN, and
        /// STB_EVET_RS_REQUEST_TOKEN equals STB_MQTT_CONNECT_ONLINE. Two such names cannot both be
        /// case labels in one switch, because C# rejects duplicate case values.
        /// </summary>
        private const uint STB_DYNREG_SUCCESS = 0xff000000;
        private const uint STB_DYNREG_FAIL = 0xff000001;
        private const uint STB_MQTT_CONNECT_SUCCESS = 0xff010000;
        private const uint STB_MQTT_CONNECT_FAIL = 0xff010001;
        private const uint STB_MQTT_CONNECT_TIMEOUT = 0xff010002;
        private const uint STB_MQTT_CONNECT_OFFLINE = 0xff010003;
        private const uint STB_MQTT_CONNECT_ONLINE = 0xff010004;
        private const uint STB_MQTT_CONNECT_STOP = 0xff010005;
        private const uint STB_DM_DATA_ARRIVED_TOKEN = 0xff020000;
        private const uint STB_DM_DATA_ARRIVED_TOKEN_TIMEOUT = 0xff020001;
        private const uint STB_DM_DATA_ARRIVED_HOST = 0xff020002;
        private const uint STB_DM_DATA_ARRIVED_PARAMS_SIGN = 0xff020003;
        private const uint STB_EVET_BLE_TOKEN_ID_TOKEN = 0xff020000;
        private const uint STB_EVET_BLE_TOKEN_ID_URL = 0xff020002;
        private const uint STB_EVET_BLE_TOKEN_ID_URL_PARAM = 0xff020003;
        private const uint STB_EVET_RS_REQUEST_TOKEN = 0xff010004;
        private const uint STB_DYNREG_ID_CHOOSE_ALL = 0xff030000;
        private const uint STB_DYNREG_ID_MOUSE = 0xff030001;
        private const uint STB_DYNREG_ID_KEYBOARD = 0xff030002;
        private const uint STB_DYNREG_AT_CID_CRCERR = 0xff040000;
        private const uint STB_DYNREG_AT_UPGRADE_SUCCESS = 0xff040001;
        private const uint STB_DYNREG_AT_UPGRADE_RECOVER = 0xff040002;
        private const uint STB_DYNREG_AT_UPGRADE_FAIL = 0xff040003;
        private const uint STB_DYNREG_AT_INFO_BATTERY = 0xff040004;
        private const uint STB_DYNREG_AT_INFO_MAC = 0xff040005;
        private const uint STB_DYNREG_AT_INFO_BRAND = 0xff040006;
        private const uint STB_DYNREG_AT_INFO_CPI = 0xff040007;
        private const uint STB_DYNREG_AT_INFO_CPILIST = 0xff040008;
        private const uint STB_DYNREG_AT_INFO_VERSION = 0xff040009;
        private const uint STB_DYNREG_AT_ENTER_DISPATCHER = 0xff04000a;
        private const uint STB_EVET_BOOT_RECEIVEDATA = 0xff050000;
        private const uint STB_EVET_BOOT_FINISHED = 0xff050001;
        private const uint STB_EVET_BOOT_CRCERR = 0xff050002;
        /// <summary>
        /// name_mouse stays empty until a candidate mouse is chosen in the watcher handlers;
        /// DeviceWatcher_EnumerationCompleted reads its length to decide whether to report
        /// "init_fail".
        /// </summary>
        private static string name_mouse = "", format_string = "";
        private static string cmd_hexstring;
        private static string data_pcm_base64;
        private IBuffer ble_result;
        public delegate void CallbackFunction(bool statusFinish);
        public delegate void CallbackCmdInfo(byte[] cmdinf);
        public delegate void CallbackRecorder(byte[] recinf);
        public delegate void CallbackDeviceInfo(string deviceInf);
        public delegate void CallbackLotAuth(bool isAuth);
        /// <summary>
        /// The events are static, so a handler attached through any instance receives notifications
        /// raised by any instance.
        /// </summary>
        public static event CallbackFunction initStatusFinish;
        public static event CallbackCmdInfo cmdGetInfo;
        public static event CallbackRecorder dataGetInfo;
        public static event CallbackDeviceInfo deviceGetInfo;
        public static event CallbackLotAuth lotAuth;

        /// <summary>
        /// Raises lotAuth only when a handler is attached; with no subscriber the call does
        /// nothing.
        /// </summary>
        protected virtual void onLotAuth(bool isAuth)
        {
            if (lotAuth != null)
            {
                lotAuth(isAuth);
            }
        }

        protected virtual void onDeviceGetInfo(string deviceInf)
        {
            if (deviceGetInfo != null)
            {
                deviceGetInfo(deviceInf);
            }
        }

        protected virtual void onDataGetInfo(byte[] recinf)
        {
            if (dataGetInfo != null)
            {
                dataGetInfo(recinf);
            }
        }


        protected virtual void onCmdGetInfo(byte[] cmdinf)
        {
            if (cmdGetInfo != null)
            {
                cmdGetInfo(cmdinf);
            }
        }

        protected virtual void onInitChanged(bool ret)
        {
            if (initStatusFinish != null)
            {
                initStatusFinish(ret);
            }
        }

        /// <summary>
        /// Native callback signatures. Strings are marshaled as ANSI (LPStr).
        /// </summary>
        public delegate void stb_event_callback_func(uint event_type, [MarshalAs(UnmanagedType.LPStr)] string str, uint len);
        public delegate void stb_debug_func(uint level, char[] format, IntPtr storage);
        public delegate void stb_debug_only_str_func([MarshalAs(UnmanagedType.LPStr)] string str);
        /// <summary>
        /// SizeParamIndex = 1 tells the marshaler to size the data array from the len argument when
        /// native code calls back into this delegate.
        /// </summary>
        public delegate int stb_data_send_to_device([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] data, uint len);


        /// <summary>
        /// SDK entry points use StdCall, unlike the Cdecl decoder imports above, and return int
        /// status codes.
        /// </summary>
        [DllImport("STB_WIN_VC.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int stb_app_init([MarshalAs(UnmanagedType.LPStr)] string appid);

        [DllImport("STB_WIN_VC.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int stb_app_deinit();

        [DllImport("STB_WIN_VC.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int stb_app_event_callback_register(stb_event_callback_func callback);

        [DllImport("STB_WIN_VC.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int stb_app_printf_register(stb_debug_func print_func);

        [DllImport("STB_WIN_VC.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int stb_app_printf_str_register(stb_debug_only_str_func print_func);

        [DllImport("STB_WIN_VC.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int stb_app_send_data_to_device_register(stb_data_send_to_device send_func);

        [DllImport("STB_WIN_VC.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int stb_app_recv_data_from_device(byte[] data, uint len);

        [DllImport("STB_WIN_VC.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int stb_app_start_identify();

        [DllImport("STB_WIN_VC.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int stb_app_get_token_async();

        [DllImport("STB_WIN_VC.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int stb_app_set_device_connect_status(byte status);

        [DllImport("STB_WIN_VC.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int stb_app_stop_identify();

        private bool init_sdk = false;
        private int rep = 0;
        private static System.Threading.Thread tXfers_blecheck;
        private static System.Timers.Timer aTimer;
        private static BluetoothLEDevice last_ble_Device;
        /// <summary>
        /// A delegate handed to native code must stay referenced for as long as native code may
        /// call it. Static fields of these callback types can hold such delegates for that purpose.
        /// </summary>
        private static stb_event_callback_func hs_call_event;
        private static stb_debug_func hs_call_debug;
        private static stb_debug_only_str_func hs_call_debug_str;
        private static stb_data_send_to_device hs_call_send;
        /// <summary>
        /// Pairs a short length with a string value.
        /// </summary>
        public struct cmd_struct
        {
            public short len_string;
            public string strings;
        }

        /// <summary>
        /// Host callbacks that take an object and return a Task&lt;object&gt;. They are invoked
        /// with status strings such as "init_fail" and "auth success" and are null until assigned.
        /// </summary>
        private static System.Func<object, Task<object>> m_back_init;
        private static System.Func<object, Task<object>> m_back_getInfo;
        private static System.Func<object, Task<object>> m_back_getToken;
        private static System.Func<object, Task<object>> m_back_getAuthStatus;
        private static System.Func<object, Task<object>> m_back_getAuth;
        private static System.Func<object, Task<object>> m_back_release;
        private static System.Func<object, Task<object>> m_back_getSetconfig;
        private static System.Func<object, Task<object>> m_back_cmdget;
        private static System.Func<object, Task<object>> m_back_dataget;
        private static System.Func<object, Task<object>> m_back_connected;
        private static System.Func<object, Task<object>> m_back_usbblelog;
        //BluetoothLEDevice是用来对设备进行连接的  
        //GattDeviceService是设备的服务的集合，以特征列表  
        //GattCharacteristic特征列表，订阅特征后才能收到传送  
        private void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation deviceInfo)
        {
            // The lambda is invoked at once, so the body runs synchronously on the watcher's event
            // thread, and any exception is swallowed by the empty catch. A device is recorded only
            // once per Id, and only if it has a non-empty name.
            try
            {
                new Action(() =>
                {
                    if (sender == deviceWatcher && !devices.ContainsKey(deviceInfo.Id) && deviceInfo.Name != "")
                    {
                        string neweruid = deviceInfo.Id;
                        devices.Add(deviceInfo.Id, deviceInfo);
                        string isPaired = deviceInfo.Pairing.IsPaired.ToString();
                        string canpare = deviceInfo.Pairing.CanPair.ToString();
                        bool checkrealmouse = false;
                        // IsPaired.ToString() yields "True" or "False", so the string comparisons
                        // below test the boolean. Example: a paired "AI Mouse" passes; an unpaired
                        // "VMouse" does not.
                        if (deviceInfo.Name == "NMMouse" || deviceInfo.Name == "VMouse" || deviceInfo.Name.Contains("AI"))
                        {
                            if (isPaired == "True")
                            {
                                checkrealmouse = true;
                            }
                        }
                        if (checkrealmouse)
                        {
                            System.IO.File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + "\\logbledebug.txt", "DeviceWatcher_Added" + deviceInfo.Name + "ispaired:" + isPaired + "canpair:" + canpare + "idmouse" + name_mouse + "\n");
                        }
                        // Skips the device when a link is already up, when it is the current
                        // target, or when its Id already appears in deviceid_success or
                        // id_mouse_sum. These are substring checks on concatenated Id strings.
                        if (checkrealmouse && isPaired == "True" && !ble_connect && neweruid != id_mouse && !deviceid_success.Contains(neweruid) && !id_mouse_sum.Contains(neweruid))
                        {
                            System.IO.File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + "\\logbledebug.txt", "DeviceWatcher_Added_con:id:" + neweruid + "idmouse:" + id_mouse + "\n");
                            System.IO.File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + "\\logbledebug.txt", "deviceid_success:" + deviceid_success + "\n");
                            // The new device's services are placed in the slot after the existing
                            // ones. For example, with 3 services already stored, setup uses slot
                            // 3.
                            count_service_save = sum_deveice_count;
                            System.IO.File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + "\\logbledebug.txt", "start pair add\n");
                            id_mouse = neweruid;
                            name_mouse = deviceInfo.Name;
                            // Appending the Id keeps later Added or Updated events for the same
                            // device from starting a second attempt, until enumeration completion
                            // clears the list.
                            id_mouse_sum += id_mouse;
                            // Stopping the watcher before pairing means only one device is set up
                            // per watcher run.
                            StopBleDeviceWatcher();
                            pair_service();
                        }
                    }
                }).Invoke();
            }
            catch
            {
            }
        }

        private void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {
            // Same selection as DeviceWatcher_Added, applied after merging the update into the
            // stored DeviceInformation. This matters because pairing state can change after a
            // device is first added. Only Ids that Added has already recorded are considered.
            try
            {
                new Action(() =>
                {
                    if (sender == deviceWatcher && devices.Keys.Contains(deviceInfoUpdate.Id) && devices[deviceInfoUpdate.Id] != null)
                    {
                        string neweruid = deviceInfoUpdate.Id;
                        devices[deviceInfoUpdate.Id].Update(deviceInfoUpdate);
                        string isPaired = devices[deviceInfoUpdate.Id].Pairing.IsPaired.ToString();
                        string canpare = devices[deviceInfoUpdate.Id].Pairing.CanPair.ToString();
                        bool checkrealmouse = false;
                        if (devices[deviceInfoUpdate.Id].Name == "NMMouse" || devices[deviceInfoUpdate.Id].Name == "VMouse" || devices[deviceInfoUpdate.Id].Name.Contains("AI"))
                        {
                            if (isPaired == "True")
                            {
                                checkrealmouse = true;
                                System.IO.File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + "\\logbledebug.txt", "DeviceWatcher_Updated11231" + devices[deviceInfoUpdate.Id].Name + "canpare" + canpare + "idmouse" + name_mouse + "\n");
                            }
                        }
                        if (checkrealmouse && isPaired == "True" && !ble_connect && neweruid != id_mouse && !deviceid_success.Contains(neweruid) && !id_mouse_sum.Contains(neweruid))
                        {
                            System.IO.File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + "\\logbledebug.txt", "DeviceWatcher_Updated_con:id:" + neweruid + "idmouse:" + id_mouse + "\n");
                            count_service_save = sum_deveice_count;
                            System.IO.File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + "\\logbledebug.txt", "start pair update\n");
                            id_mouse = neweruid;
                            name_mouse = devices[deviceInfoUpdate.Id].Name;
                            id_mouse_sum += id_mouse;
                            StopBleDeviceWatcher();
                            pair_service();
                        }
                    }
                }).Invoke();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Finds the slot whose saved device Id matches the removed endpoint, disposes that service
        /// and clears both slot entries. Only the first sum_deveice_count slots are searched, and
        /// the search stops at the first match. Unlike Added and Updated, this handler has no
        /// try/catch.
        /// </summary>
        private void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {
            new Action(() =>
            {
                if (sender == deviceWatcher)
                {
                    string neweruid = deviceInfoUpdate.Id;
                    for (int i = 0; i < sum_deveice_count; i++)
                    {
                        if (neweruid == id_mouse_save[i])
                        {
                            System.IO.File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + "\\logbledebug.txt", i + ":" + id_mouse_save[i] + "blue_remove123123....\n");
                            ble_Service[i]?.Dispose();
                            ble_Characteristic[i] = null;
                            ble_Service[i] = null;
                            break;
                        }
                    }
                }
            }).Invoke();
        }

        /// <summary>
        /// Fires once the initial scan ends. Clearing id_mouse_sum lets previously tried Ids be
        /// chosen again, and the watcher is rebuilt so scanning continues. If no mouse has been
        /// chosen, the host is told "init_fail".
        /// </summary>
        private void DeviceWatcher_EnumerationCompleted(DeviceWatcher sender, object e)
        {
            new Action(() =>
            {
                System.Console.WriteLine("设备搜索完毕");
                id_mouse_sum = "";
                StopBleDeviceWatcher();
                StartBleDeviceWatcher();
                if(name_mouse.Length<1 && m_back_init != null)
                    m_back_init("init_fail");
            }).Invoke();
        }

        private void DeviceWatcher_Stopped(DeviceWatcher sender, object e)
        {
            new Action(() =>
            {
                System.Console.WriteLine("搜索被终止");
            }).Invoke();
        }

        /// <summary>
        /// async void: callers cannot await it, and it runs only up to the first await before
        /// returning. It opens the chosen device by id_mouse, subscribes to connection changes,
        /// then starts service discovery through getService.
        /// </summary>
        private async void pair_service()
        {
            System.IO.File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + "\\logbledebug.txt", System.DateTime.Now + "pair_service ...\n");
            ble_Device = await BluetoothLEDevice.FromIdAsync(id_mouse);
            ble_Device.ConnectionStatusChanged += CurrentDevice_ConnectionStatusChanged;
            getService();
        }

        /// <summary>
        /// Each call creates a new watcher and replaces the static field. The selector limits
        /// results to LE devices that are currently disconnected, reported as association endpoints
        /// with address and connectability properties.
        /// </summary>
        private void StartBleDeviceWatcher()
        {
            string[] requestedProperties = { "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsConnected", "System.Devices.Aep.Bluetooth.Le.IsConnectable" };
            // BT_Code: example filter strings include:
            // "System.Devices.Aep.ProtocolId:="{bb7bb05e-5972-42b5-94fc-76eaa7084d49}""  // Bluetooth LE
            // "(System.Devices.Aep.ProtocolId:="{bb7bb05e-5972-42b5-94fc-76eaa7084d49}" AND System.Devices.Aep.Bluetooth.Le.IsConnectable:=System.StructuredQueryType.Boolean#True)"
            deviceWatcher = DeviceInformation.CreateWatcher(BluetoothLEDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Disconnected), requestedProperties, DeviceInformationKind.AssociationEndpoint);
            //添加「Added」事件
            deviceWatcher.Added += DeviceWatcher_Added;
            //添加「Updated」事件
            deviceWatcher.Updated += DeviceWatcher_Updated;
            //添加「Removed」事件
            deviceWatcher.Removed += DeviceWatcher_Removed;
            //添加「EnumerationCompleted」事件
            deviceWatcher.EnumerationCompleted += DeviceWatcher_EnumerationCompleted;
            //添加「Stopped」事件
            deviceWatcher.Stopped += DeviceWatcher_Stopped;

            //开始监听
            deviceWatcher.Start();
        }

        /// <summary>
        /// The advertisement watcher is held only in a local variable, and its Received handler
        /// formats the address without storing or using it.
        /// </summary>
        private void StartBleAdvertisementWatcher()
        {
            BluetoothLEAdvertisementWatcher bleAdWatcher = new BluetoothLEAdvertisementWatcher();
            bleAdWatcher.Received += Watcher_Received;
            bleAdWatcher.Start();
        }
        private void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            // ToString("x") drops leading zeros. The regex splits after every two characters that
            // follow the previous match, but not at the end. For example, 0x1a2b3c4d5e6f becomes
            // "1a:2b:3c:4d:5e:6f", while an 11-digit value such as a2b3c4d5e6f becomes
            // "a2:b3:c4:d5:e6:f".
            string mac = args.BluetoothAddress.ToString("x");
            mac = string.Join(":", Regex.Split(mac, "(?<=\\G.{2})(?!$)"));
            new Action(() =>
            {


            }).Invoke();
        }
        /// <summary>
        /// Turns notifications off for slot count_service_save and ignores a failed descriptor
        /// write. The handler is detached in either case, so no further values are processed after
        /// this runs.
        /// </summary>
        private async void UnhookNotify()
        {
            try
            {
                await ble_Characteristic[count_service_save].WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
            }
            catch (Exception ex)
            {
            }
            ble_Characteristic[count_service_save].ValueChanged -= Characteristic_ValueChangedlot;
        }

        /// <summary>
        /// The ValueChanged handler is attached before notifications are enabled on the device, so
        /// a value sent right after the descriptor write is not lost. The descriptor status is not
        /// checked.
        /// </summary>
        private async void HookNotify()
        {

            if (ble_Characteristic[count_service_save].CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify) && ble_Service[count_service_save].ConnectionStatus == BluetoothConnectionStatus.Connected && ble_Characteristic[count_service_save] != null)
            {
                ble_Characteristic[count_service_save].ValueChanged += Characteristic_ValueChangedlot;
                var status = await ble_Characteristic[count_service_save].WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            }
        }

        /// <summary>
        /// Same as HookNotify, but for slot current_id_test and with the lotA handler. The null
        /// check comes first here, so an empty slot is skipped before its properties are read.
        /// </summary>
        private async void HookNotify_data()
        {

            if (ble_Characteristic[current_id_test] != null && ble_Characteristic[current_id_test].CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify) && ble_Service[current_id_test].ConnectionStatus == BluetoothConnectionStatus.Connected)
            {
                ble_Characteristic[current_id_test].ValueChanged += Characteristic_ValueChangedlotA;
                var status = await ble_Characteristic[current_id_test].WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            }
        }

        /// <summary>
        /// Counterpart of HookNotify_zh: disables notifications on slot current_id_test, ignoring
        /// failures, and detaches the lotA handler.
        /// </summary>
        private async void UnhookNotify_zh()
        {
            try
            {
                await ble_Characteristic[current_id_test].WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
            }
            catch (Exception ex)
            {
            }
            ble_Characteristic[current_id_test].ValueChanged -= Characteristic_ValueChangedlotA;
        }

        private async void HookNotify_zh()
        {

            if (ble_Characteristic[current_id_test].CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify) && ble_Service[current_id_test].ConnectionStatus == BluetoothConnectionStatus.Connected && ble_Characteristic[current_id_test] != null)
            {
                ble_Characteristic[current_id_test].ValueChanged += Characteristic_ValueChangedlotA;
                var status = await ble_Characteristic[current_id_test].WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            }
        }

        /// <summary>
        /// Reads the characteristics of the service in slot count_service_save and selects the one
        /// at index chara_id, if it exists, recording the owning device Id. The properties text is
        /// only written to the console. When the service has four or more characteristics,
        /// pair_service_output continues the setup. Example: with 4 characteristics and chara_id 3,
        /// the fourth is selected and the setup continues.
        /// </summary>
        private async void getDataCharacteristic_zh(int chara_id)
        {
            ble_Characteristics[count_service_save] = await ble_Service[count_service_save].GetCharacteristicsAsync();
            if (ble_Characteristics[count_service_save].Count > chara_id)
            {
                ble_Characteristic[count_service_save] = ble_Characteristics[count_service_save][chara_id];
                id_mouse_save[count_service_save] = ble_Service[count_service_save].Device.DeviceId;
                string output = "\n" + "Id : " + ble_Characteristic[count_service_save].AttributeHandle + "  Uuid : " + ble_Characteristic[count_service_save].Uuid + "\n" + "";
                if (ble_Characteristic[count_service_save].CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read))
                {
                    output += "Readable" + " ";
                }
                if (ble_Characteristic[count_service_save].CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write))
                {
                    output += "Writable" + " ";
                }
                if (ble_Characteristic[count_service_save].CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                {
                    output += "Notifiable" + " ";
                }
                System.Console.WriteLine(output);
                if (ble_Characteristics[count_service_save].Count > 3)
                {
                    pair_service_output();
                }
            }
        }

        /// <summary>
        /// Lists the characteristics of slot count_service_save, calling savestatus when the fourth
        /// is reached, so only services with at least four characteristics trigger it. It then
        /// selects the fourth characteristic, pairs the device with no protection, records it on
        /// success and hooks notifications if the service is connected.
        /// </summary>
        private async void getCharacteristic_zh()
        {
            ble_Characteristics[count_service_save] = await ble_Service[count_service_save].GetCharacteristicsAsync();
            int n = 0;
            foreach (GattCharacteristic characteristic in ble_Characteristics[count_service_save])
            {
                n++;
                string output = "Id : " + characteristic.AttributeHandle + "  Uuid : " + characteristic.Uuid + "\n" + "";
                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read))
                {
                    output += "Readable" + " ";
                }
                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write))
                {
                    output += "Writable" + " ";
                }
                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                {
                    output += "Notifiable" + " ";
                }
                if (n == 4)
                {
                    savestatus();
                }
            }
            if (ble_Characteristics[count_service_save].Count >= 4)
            {
                ble_Characteristic[count_service_save] = ble_Characteristics[count_service_save][3];
            }
            id_mouse_save[count_service_save] = ble_Service[count_service_save].Device.DeviceId;
            // Logs the slot number and device Id to temp.txt.
            System.IO.File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + "\\temp.txt", "第" + count_service_save + "个设备id:" + id_mouse_save[count_service_save] + "\n");


            DevicePairingResult result = await ble_Service[count_service_save].Device.DeviceInformation.Pairing.PairAsync(DevicePairingProtection.None);

            System.IO.File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + "\\logbledebug.txt", "\n第" + count_service_save + "个设备" + name_mouse + "result:" + result.Status.ToString() + "\n");
            string succeid_dev;
            // ProtectionLevelMismatch is treated like Success. The Id is appended to
            // deviceid_success, which the watcher handlers search with Contains to avoid choosing
            // the same device again.
            if (result.Status.ToString() == "ProtectionLevelMismatch" || result.Status.ToString() == "Success")
            {
                succeid_dev = "," + id_mouse_save[count_service_save] + ",";
                deviceid_success += succeid_dev;
                deviceid_success += ("furture\n" + id_mouse_save[count_service_save] + ";");
            }

            // The fourth characteristic is selected again after the pairing await, before
            // notifications are hooked.
            if (ble_Characteristics[count_service_save].Count >= 4)
            {
                ble_Characteristic[count_service_save] = ble_Characteristics[count_service_save][3];
            }
            if (ble_Characteristic[count_service_save] != null & ble_Service[count_service_save].ConnectionStatus == BluetoothConnectionStatus.Connected)
            {
                HookNotify();
            }
        }

        /// <summary>
        /// Rebuilds the slot arrays from last_ble_Device. Old slots are disposed first; the empty
        /// catch absorbs the NullReferenceException raised by slots that are already null.
        /// </summary>
        private async void GetDeviceServices()
        {
            int i;
            for (i = 0; i < sum_deveice_count; i++)
            {
                try
                {
                    ble_Service[i].Dispose();
                    ble_Characteristic[i] = null;
                    ble_Service[i] = null;
                }
                catch (Exception ex)
                {
                }
            }
            // Presentation formats are reset to 30 empty entries, which FormatValueByPresentation
            // later reads by slot.
            presentationFormat = new GattPresentationFormat[30];
            i = 0;
            // Uncached forces the services to be read from the device rather than the system
            // cache. sum_deveice_count counts services, and may exceed the array sizes.
            IReadOnlyList<GattDeviceService> services = (await last_ble_Device.GetGattServicesAsync(BluetoothCacheMode.Uncached)).Services;
            sum_deveice_count = services.Count;

            foreach (GattDeviceService service in services)
            {
                // Services beyond the length of any of the three slot arrays are skipped, so i
                // never indexes past them. getCharacteristic is called after each slot is filled.
                if (i < ble_Service.GetLength(0) && i < ble_Characteristics.GetLength(0) && i < ble_Characteristic.GetLength(0))
                {
                    ble_Service[i] = service;
                    getCharacteristic();
                    i++;
                }
            }
        }
        /// <summary>
        /// Handles notifications hooked by HookNotify, reading slot current_id_test. It returns
        /// early when that service has fewer than four characteristics or no selected
        /// characteristic. The property checks only write to the console.
        /// </summary>
        private void Characteristic_ValueChangedlot(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            if (ble_Characteristics[current_id_test].Count < 4)
            {
                return;
            }
            var s = ble_Characteristics[current_id_test][3].CharacteristicProperties;
            if (s.HasFlag(GattCharacteristicProperties.Indicate))
            {
                Console.WriteLine("收到Indicate通知");
            }
            if (s.HasFlag(GattCharacteristicProperties.Notify))
            {
                Console.WriteLine("收到Notify通知");
            }
            if (ble_Characteristic[current_id_test] == null)
            {
                return;
            }
            new Action(() =>
            {
                IBuffer receiveBuffer = args.CharacteristicValue;
                string output = "";

                BLEComm.BLE_Info.FormatValueByPresentation(receiveBuffer, presentationFormat[current_id_test], out output);

                try
                {
                    // A value longer than five bytes counts as authenticated: the lotAuth event is
                    // raised with true and the host receives "auth success". For example, a 6-byte
                    // value reports success and a 5-byte value does nothing. Any exception,
                    // including one from m_back_getAuth, is swallowed.
                    CryptographicBuffer.CopyToByteArray(receiveBuffer, out byte[] autharr);
                    if (autharr.Length > 5)
                    {
                        onLotAuth(true);
                        m_back_getAuth("auth success");
                    }
                }
                catch
                {
                }

            }).Invoke();
        }
        /// <summary>
        /// Same handling as Characteristic_ValueChangedlot, hooked by HookNotify_data and
        /// HookNotify_zh. It reads slot count_service_save, and its null test is on the whole
        /// ble_Characteristic array rather than on one slot.
        /// </summary>
        private void Characteristic_ValueChangedlotA(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            if (ble_Characteristics[count_service_save].Count < 4)
            {
                return;
            }
            var s = ble_Characteristics[count_service_save][3].CharacteristicProperties;
            if (s.HasFlag(GattCharacteristicProperties.Indicate))
            {
                Console.WriteLine("收到Indicate通知");
            }
            if (s.HasFlag(GattCharacteristicProperties.Notify))
            {
                Console.WriteLine("收到Notify通知");
            }
            if (ble_Characteristic == null)
            {
                return;
            }
            new Action(() =>
            {
                IBuffer receiveBuffer = args.CharacteristicValue;
                string output = "";

                BLEComm.BLE_Info.FormatValueByPresentation(receiveBuffer, presentationFormat[count_service_save], out output);

                try
                {
                    CryptographicBuffer.CopyToByteArray(receiveBuffer, out byte[] autharr);
                    if (autharr.Length > 5)
                    {
                        onLotAuth(true);
                        m_back_getAuth("auth success");
                    }
                }
                catch
                {
                }

            }).Invoke();
        }
        /// <summary>
        /// Forwards a command object to the host when m_back_cmdget is set. The returned task is
        /// not awaited, so only exceptions thrown synchronously reach the empty catch.
        /// </summary>
        public void sendcmdth(object cmd)
        {
            try
            {
                if (m_back_cmdget != null)
                {
                    m_back_cmdget(cmd);
                }
            }
            catch
            {
            }

        }
        /// <summary>
        /// Hands the stored base64 PCM text to the host and then clears data_deal. The flag is
        /// reset after the callback returns.
        /// </summary>
        public void senddatapcm()
        {
            m_back_dataget(data_pcm_base64);
            data_deal = false;
        }
    }
}
