/*
 * Sends a CPI setting to a connected Bluetooth LE mouse, turns on GATT notifications for a device
 * slot, and holds the static state the partial MouseTest class shares. setDPI keeps the caller's
 * callback and then picks a protocol from name_mouse_type: a four-byte binary packet for
 * "NMMouse", or a text command wrapped in "-$$" and "$$-" for any other type. SubscribeNotifyAsync
 * uses count_service_save as the index into the five-slot device, service and characteristic
 * arrays. When the descriptor write succeeds, it attaches Characteristic_ValueChanged, records the
 * device in that slot, sets the connection flags and reports to the init callback.
 */
using Newtonsoft.Json;
using Microsoft.CSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows;
using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;
using Microsoft.Win32;
using System.IO;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace torrerel
{
    public partial class MouseTest
    {
        /// <summary>
        /// input is dynamic and must carry callback and value; the method has no await, so it runs
        /// to completion synchronously and returns the same string after handing data to a write
        /// method, without waiting for any device reply.
        /// </summary>
        public async Task<object> setDPI(dynamic input)
        {
            // If input.callback is not a Func<object, Task<object>>, this conversion fails at
            // runtime before anything is logged or sent.
            m_back_getSetconfig = (Func<object, Task<object>>)input.callback;
            // Built before the branch but only sent for non-"NMMouse" types; value "1600" yields
            // -$${"cmd":"set_config","set_CPI":"1600"}$$-.
            string message = "-$${\"cmd\":\"set_config\",\"set_CPI\":\""+ input.value +"\"}$$-";
            // Appends to logbledebug.txt under the per-user application data folder, prefixed with
            // the current mouse type.
            System.IO.File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", name_mouse_type + "setDPI1 ...\n");
            if (name_mouse_type == "NMMouse")
            {
                // The first three bytes are fixed and the last carries the level index, which
                // starts at 0x01.
                Byte[] write_data = new Byte[4];
                write_data[0]= 0x06;
                write_data[1] = 0x01;
                write_data[2] = 0x01;
                write_data[3] = 0x01;

                // Converting dynamic input.value to string only succeeds if the value really is a
                // string.
                string dpi = input.value;
                info_cpi_str = dpi;
                // The mapping is 800→1, 1200→2, 1800→3 and 2400→4; any other text, such as "1600",
                // leaves byte 0x01 in place while info_cpi_str still records "1600".
                if (dpi == "800")
                    write_data[3] = 0x01;
                if (dpi == "1200")
                    write_data[3] = 0x02;
                if (dpi == "1800")
                    write_data[3] = 0x03;
                if (dpi == "2400")
                    write_data[3] = 0x04;
                Write_data_ble_pelbevex(write_data);
            }
            else { 
                // Other mouse types store the raw value and receive the text command instead of
                // bytes.
                info_cpi_str=input.value;
                Write_data_ble_pelbevex_txt(message);
            }

            return "sucess";
        }
        private int startsearchble = -1;

        static class Helper
        {
            /// <summary>
            /// Concatenates a fixed prefix, so "x" returns ".NET Welcomes x".
            /// </summary>
            public static string SayHi(string param)
            {
                return ".NET Welcomes " + param;
            }
        }
        /// <summary>
        /// Stored as uint because each of these values is above int.MaxValue.
        /// </summary>
        static readonly uint E_BLUETOOTH_ATT_WRITE_NOT_PERMITTED = 0x80650003;
        static readonly uint E_BLUETOOTH_ATT_INVALID_PDU = 0x80650004;
        static readonly uint E_ACCESSDENIED = 0x80070005;
        static readonly uint E_DEVICE_NOT_AVAILABLE = 0x800710df;

        static Dictionary<string, DeviceInformation> devices = new Dictionary<string, DeviceInformation>();
        /// <summary>
        /// Evaluated once during type initialization, using the application data path at that
        /// moment.
        /// </summary>
        static string filename_config = Application.UserAppDataPath + "\\mouse.ini";
        static int mouse_type = 1;

        static string id_mouse = "";
        static string id_mouse_sum = "";
        /// <summary>
        /// Selects the protocol in setDPI: "NMMouse" gets the binary packet, anything else gets the
        /// text command.
        /// </summary>
        static string name_mouse_type = "";

        static int needfresh = -1;
        static int testcount_fresh_true = 0;

        static string productKey_str = "";
        static long timepos_pre = 0;
        static string deviceId_str = "";
        static string sn_str = "";
        static string constatus = "123";
        static bool initpower=false;
        static string secretKey_str = "";
        static string deviceSecret_str = "";
        

        static bool auth_ready = false;
        static bool auth_result = false;

        static bool data_deal = false;
        static string info_sn_str = "";
        static string info_mac_str = "";
        static string info_cpi_str = "";
        static string info_cpilist_str = "";
        static string info_brand_str = "1";
        static string info_bat_str = "";
        static string info_version_str = "v1.24.05.28";
        
        /// <summary>
        /// These three values are read from the environment once, at type initialization, and fall
        /// back to fixed text when the variable is unset.
        /// </summary>
        static string rs_pid_str = Environment.GetEnvironmentVariable("RS_PID") ?? "YOUR_PID";
        static string rs_secret_str = Environment.GetEnvironmentVariable("RS_SECRET") ?? "YOUR_SECRET";
        static string rs_password_str = "";

        static string rs_nonce_str = Environment.GetEnvironmentVariable("RS_NONCE") ?? "YOUR_NONCE";
        static string token_str = "";
        static string hs_token_str = "";
        static int get_hs_token_count = 0;

        static string hs_urlparam_str = "";
        static string rs_token_str = "";

        static bool ble_connect = false;
        static bool find_connect = false;
        static int connected_ble_status = 1;
        static bool start_watch_connect = false;
        static bool release_ble = true;

        static BluetoothLEDevice ble_Device = null;
        /// <summary>
        /// The Gatt arrays have five slots each, indexed by count_service_save, so valid slots are
        /// 0 to 4.
        /// </summary>
        static IReadOnlyList<GattDeviceService>[] ble_Services = new IReadOnlyList<GattDeviceService>[5];
        static IReadOnlyList<GattDeviceService>[] ble_Services_data = new IReadOnlyList<GattDeviceService>[5];

        static GattDeviceService[] ble_Service = new GattDeviceService[5];
        
        static GattCharacteristic[] ble_Characteristic = new GattCharacteristic[5];

        static GattDeviceService[] ble_Service_data = new GattDeviceService[5];
        static IReadOnlyList<GattCharacteristic>[] ble_Characteristics = new IReadOnlyList<GattCharacteristic>[5];

        static IReadOnlyList<GattCharacteristic>[] ble_Characteristics_data = new IReadOnlyList<GattCharacteristic>[5];
        static GattCharacteristic[] ble_Characteristic_data = new GattCharacteristic[5];
        static int count_service_save = 0;
        static int my_slect_ser_id = -1;
        static int my_slect_ch_id1 = -1;
        static int my_slect_ch_id2 = -1;
        static int my_slect_ch_id4 = -1;

        static int sum_deveice_count = 0;
        static int current_id_test=0;
        static int count_send_data = 0;
        static byte[] sbc_batch = new byte[5120];
        static byte[] adpcm_batch = new byte[4960];

        static bool needrecon_blue = true;

        /// <summary>
        /// The id arrays have six entries, one more than the device and service arrays, and start
        /// as empty strings rather than null.
        /// </summary>
        static string[] id_mouse_save = new string[6] { "","","","","","" };
        static string[] id_mouse_save_type = new string[6] { "", "", "", "", "", "" };

        static BluetoothLEDevice[] ble_Device_save = new BluetoothLEDevice[5];
        static GattDeviceService[] ble_Services_save = new GattDeviceService[5];
        static Dictionary<string,IReadOnlyList<GattCharacteristic>> ble_Characteristic_success = new Dictionary<string, IReadOnlyList<GattCharacteristic>> ();
        /// <summary>
        /// Each successful subscription appends id_mouse, so repeated connections build a
        /// concatenated string.
        /// </summary>
        static string deviceid_success = "";

        static GattCharacteristic[] callback_Characteristic = new GattCharacteristic[5];
        static GattPresentationFormat[] presentationFormat = new GattPresentationFormat[5];

        static GattCharacteristic[] callback_Characteristic_data = new GattCharacteristic[5];
        static GattPresentationFormat[] presentationFormat_data = new GattPresentationFormat[5];

        static int startqueryDevice = -1;

        /// <summary>
        /// Because this is async void, callers cannot await it or catch its errors; failures after
        /// the await are handled only by the catch block below.
        /// </summary>
        private async void SubscribeNotifyAsync()
        {
            // This checks only the array reference; the element at count_service_save is
            // dereferenced on the next line.
            if (ble_Characteristic == null)
                return;
            var characteristicProperties = ble_Characteristic[count_service_save].CharacteristicProperties;

            // Only subscribe for notification/indication if the characteristic supports the notify/indicate property
            if ((characteristicProperties & GattCharacteristicProperties.Notify) == GattCharacteristicProperties.Notify ||
                (characteristicProperties & GattCharacteristicProperties.Indicate) == GattCharacteristicProperties.Indicate)
            {
                callback_Characteristic[count_service_save] = ble_Characteristic[count_service_save];
                GattCommunicationStatus status = GattCommunicationStatus.Unreachable;
                GattClientCharacteristicConfigurationDescriptorValue cccdValue = GattClientCharacteristicConfigurationDescriptorValue.None;
                // When a characteristic supports both, Indicate wins over Notify.
                if (characteristicProperties.HasFlag(GattCharacteristicProperties.Indicate))
                {
                    cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Indicate;
                }
                else if (characteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                {
                    cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Notify;
                }
                try
                {
                    // This enables server side notification
                    status = await callback_Characteristic[count_service_save].WriteClientCharacteristicConfigurationDescriptorAsync(cccdValue);
                    if (status == GattCommunicationStatus.Success)
                    {
                        // The handler is attached only after the descriptor write reports Success,
                        // so a failed write leaves the characteristic unhooked.
                        ble_Characteristic[count_service_save].ValueChanged += Characteristic_ValueChanged;
                        if(ble_Characteristic[count_service_save]==null)
                        {
                            System.Console.WriteLine("没有成功赋值");
                        }
                        else
                        {
                            System.Console.WriteLine("成功赋值");
                        }

                        // Server has been informed of clients interest.
                        initstatus_test = 10;
                        deviceid_success = deviceid_success + id_mouse;
                        System.IO.File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", "createblestart2..\n");
                        System.IO.File.AppendAllText(Application.UserAppDataPath + "\\blestart.txt", "Device connected..\n");
                        // Saves the current device, id, type and service in the same slot so later
                        // code can find them by index.
                        ble_Device_save[count_service_save] = ble_Device;
                        id_mouse_save[count_service_save] = id_mouse;
                        id_mouse_save_type[count_service_save] = name_mouse_type;
                        ble_Services_save[count_service_save] = ble_Service[count_service_save];

                        Console.WriteLine("成功订阅了服务特征变化的通知" + initstatus_test);
                        System.IO.File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", "成功订阅了服务特征变化的通知 ....\n");
                        ble_connect = true;
                        needrecon_blue = false;
                        // A leftover token from an earlier session is cleared, together with its
                        // URL parameters, before stb_app_deinit is called.
                        if (hs_token_str.Length > 0)
                        {
                            hs_token_str = "";
                            hs_urlparam_str = "";
                            stb_app_deinit();
                        }
                        // The count grows only when the new slot is the next unused one; for
                        // example, with count 0 and slot 0 it becomes 1, while reconnecting slot 0
                        // later leaves it unchanged.
                        if (count_service_save == sum_deveice_count)
                        {
                            sum_deveice_count++;
                        }
                        Console.WriteLine("connected_success123");
                        // The acknowledgement goes out only on the change into status 2; later
                        // successful subscriptions skip it while the status stays 2.
                        if(connected_ble_status!=2)
                        {
                            testconnectack("connected_success");
                        }
                        current_id_test = count_service_save;
                        Console.WriteLine("connected_success125");
                        connected_ble_status = 2;
                        
                        // The returned Task is not awaited, so this method does not wait for the
                        // init callback to finish.
                        if (m_back_init != null)
                        {
                            m_back_init("init_success");
                        }
                    }

                    else
                    {
                        // On a non-Success status only a log line is written; ble_connect, the
                        // slot records and connected_ble_status are left as they were.
                        Console.WriteLine(string.Format("未成功订阅服务特征变化的通知: {0}", status));
                    }
                }
                catch (Exception e)
                {
                    // Exceptions from the descriptor write or the code after it are only printed,
                    // so the caller sees no failure.
                    Console.WriteLine(e.Message);
                }
            }
        }
        static Func<object, Task<object>> m_back_freshToken = null;
        static bool activeble_test = false;
        /// <summary>
        /// Starts at 5 and is set to 10 once a subscription succeeds.
        /// </summary>
        static int initstatus_test = 5;

        static int needfreash = -1;
    }
}
