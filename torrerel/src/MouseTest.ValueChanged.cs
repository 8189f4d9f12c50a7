/*
 * Handles GATT value-changed notifications from the mouse. After checking that the characteristics
 * at index current_id_test exist, it hands non-UTF8 payloads to stb_app_recv_data_from_device,
 * then reads the same bytes two ways: as UTF-8 JSON, picked by substring matches, and as hex
 * packets, recognised by fixed markers. Parsed values go into shared fields such as info_*_str,
 * deviceId_str, deviceSecret_str and cmd_hexstring. A deviceSecret payload drives activation,
 * which depends on brand and address values stored by earlier notifications, so those must arrive
 * first. Each notification that parses without an exception ends by starting a sendcmdth thread
 * with a command derived from the packet.
 */
#pragma warning disable CS0108

#pragma warning disable CS0105
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;

using BLEComm;
using Newtonsoft.Json;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace torrerel
{
    /// <summary>
    /// 动态验密
    /// </summary>
    public partial class MouseTest
    {

        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // The sender argument is never used; the characteristics are looked up by the
            // current_id_test index, so notifications are handled against whichever device index
            // is current.
            if (callback_Characteristic[current_id_test] != null)
            {

                // The flags come from the stored characteristic's declared properties, not from
                // the event. A characteristic that declares both Indicate and Notify prints both
                // lines for every notification.
                GattCharacteristicProperties cProperties = callback_Characteristic[current_id_test].CharacteristicProperties;
                if (cProperties.HasFlag(GattCharacteristicProperties.Indicate))
                {
                    Console.WriteLine("收到Indicate通知");
                }
                if (cProperties.HasFlag(GattCharacteristicProperties.Notify))
                {
                    Console.WriteLine("收到Notify通知");
                }
                // When no characteristic is stored at this index, the notification is dropped
                // before any parsing or logging to the file.
                if (ble_Characteristic[current_id_test] == null)
                {
                    return;
                }
                // The delegate is invoked at once on the thread that raised the event, so all
                // parsing, file writes and network calls below run there.
                new Action(delegate
                {
                    IBuffer buf = args.CharacteristicValue;
                    string datatype_str = "";

                    // presentationFormat[current_id_test] decides only the datatype_str label.
                    // Both branches below still fall through to the JSON and hex parsing.
                    BLE_Info.FormatValueByPresentation(buf, presentationFormat[current_id_test], out datatype_str);
                    if (datatype_str == "UTF8")
                    {
                        File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", "UTF8Characteristic_ValueChanged..\n");

                    }
                    else
                    {
                        File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", "stb_app_recv_data_from_device..\n");

                        byte[] data1;
                        // Raw bytes and their count go to stb_app_recv_data_from_device only when
                        // the presentation format is not UTF8.
                        CryptographicBuffer.CopyToByteArray(buf, out data1);
                        stb_app_recv_data_from_device(data1, (uint)data1.Length);
                    }

                    // The catch writes every parse or lookup failure to the console, including a bad JSON
                    // payload or an index past the end of a short packet. When that happens, no
                    // step thread is started for this notification.
                    try
                    {

                        //解析报文
                        byte[] data;
                        // The buffer is copied a second time, so the text and hex parsing below
                        // always see the full payload, whichever branch ran above.
                        CryptographicBuffer.CopyToByteArray(buf, out data);
                        Console.WriteLine(Encoding.UTF8.GetString(data));
                        string received_str = Encoding.UTF8.GetString(data);

                        //授权签名
                        if (received_str.IndexOf("secretKey") > -1)
                        {
                            // Each key test is a plain substring search on the whole text. One
                            // payload can enter several of the blocks below, and each block
                            // deserializes the text again.
                            dynamic authobject = JsonConvert.DeserializeObject(received_str);

                            secretKey_str = authobject.secretKey;
                        }
                        //设备密钥
                        if (received_str.IndexOf("deviceSecret") > -1)
                        {
                            // The deviceSecret block runs the whole activation step inside the
                            // notification handler, including reads and writes of the per-device
                            // file and the register and login calls.
                            dynamic authobject = JsonConvert.DeserializeObject(received_str);

                            deviceSecret_str = authobject.deviceSecret;
                            auth_ready = true;
                            // check_pass is computed from the secret the device just sent, before
                            // any stored secret can replace deviceSecret_str below.
                            bool check_pass = check_secret(deviceSecret_str);
                            string strsec_device = "";
                            File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", "auth_deviceSecret_str..\n");
                            // The device id becomes a file name. An id with any character Windows
                            // forbids in file names skips the local lookup, which leaves
                            // strsec_device empty and keeps the received secret.
                            bool device_file_name_ok = (deviceId_str ?? "").IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
                            if (device_file_name_ok && File.Exists(Application.UserAppDataPath + "\\" + deviceId_str + ".txt"))
                            {
                                strsec_device = File.ReadAllText(Application.UserAppDataPath + "\\" + deviceId_str + ".txt");
                            }
                            //如果本地有设备密钥
                            if (strsec_device.Length > 0)
                            {
                                File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", "strsec_device..\n");
                                //连续两次安装设备密钥一样 删除文件
                                if (strsec_device == deviceSecret_str)
                                {
                                    // After the deletion the received secret stays in use, and the
                                    // next install finds no file, so nothing overrides it.
                                    File.Delete(Application.UserAppDataPath + "\\" + deviceId_str + ".txt");
                                }
                                else
                                {
                                    //覆盖设备密钥
                                    deviceSecret_str = strsec_device;
                                    //写入鼠标 设置设备密钥
                                    Write_data_ble("-$${\"cmd\":\"set_config\",\"set_deviceSecret\":\"" + deviceSecret_str + "\"}$$-");
                                }

                            }
                            // info_brand_str is read as it stands now. The brand block further
                            // down runs after this one, so a brand sent in this same payload is
                            // not yet seen here.
                            if ((!(info_brand_str == "V8")))
                            {

                                // The length test uses deviceSecret_str after any override, while
                                // check_pass reflects the received value. For example, a stored
                                // 32-character secret that differs from the device's passes the
                                // length test but keeps the check result of the device's own
                                // secret.
                                if (deviceSecret_str.Length == 32 && check_pass == true)
                                {
                                    File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", "thisLotactivate...\n");
                                    // thisLotRegister is called only when the 32-character check
                                    // above fails, because the else-if short-circuits.
                                    thisLotactivate();
                                }
                                else if (thisLotRegister() == "20000")
                                {
                                    //首次激活
                                    thisLotactivate();
                                }
                                else
                                {
                                    // Reports failure through m_back_getAuth when neither the
                                    // local secret check nor registration succeeded.
                                    m_back_getAuth("fail");
                                    Console.WriteLine("Auth failed...\n");
                                }
                            }
                            else
                            {
                                //V8 先换激活方式

                                //激活V8
                                if (deviceId_str.Length > 0)
                                {
                                    // The result of LotRegister is not checked. Login below is
                                    // attempted whether or not registration ran.
                                    LotRegister(info_mac_str);
                                }
                                if (deviceSecret_str.Length > 0)
                                {
                                    string login_str = LotLogin(info_mac_str, deviceSecret_str);
                                    // A login result of "0" is the only case that tells the mouse
                                    // it is activated and sets auth_result. Any other result, or
                                    // an empty secret, sends the not-activated state.
                                    if (login_str == "0")
                                    {
                                        //写入鼠标 已经激活成功
                                        Write_data_ble("-$${\"cmd\":\"set_config\",\"set_activated_dtate\":\"1\"}$$-");

                                        //写入授权成功
                                        auth_result = true;

                                    }
                                    else
                                    {
                                        //写入鼠标 激活失败先联网激活
                                        Write_data_ble("-$${\"cmd\":\"set_config\",\"set_activated_dtate\":\"0\"}$$-");
                                    }
                                }
                                else
                                {
                                    //写入鼠标 激活失败先联网激活
                                    Write_data_ble("-$${\"cmd\":\"set_config\",\"set_activated_dtate\":\"0\"}$$-");
                                }
                            }



                        }

                        //设备序列号
                        if (received_str.IndexOf("MAC") > -1)
                        {

                            dynamic authobject = JsonConvert.DeserializeObject(received_str);

                            Console.WriteLine(authobject.MAC);

                            // deviceId_str always takes the received value, even an empty one.
                            // info_mac_str changes only when that value is non-empty.
                            deviceId_str = authobject.MAC;

                            if (deviceId_str.Length > 0)
                            {

                                info_mac_str = deviceId_str;

                            }
                            // The MAC lotBusinessAuth asked for starts the query sequence that leads to activation.
                            if (activeble_test)
                            {
                                activeble_test = false;
                                // auth_data runs on its own thread, so the query sequence does not
                                // block this handler. Clearing the flag first means one thread per
                                // time the flag is set.
                                new System.Threading.Thread(auth_data).Start();
                            }
                        }

                        //        productKey
                        if (received_str.IndexOf("productKey") > -1)
                        {
                            dynamic authobject = JsonConvert.DeserializeObject(received_str);

                            Console.WriteLine(authobject.productKey);
                            // An empty productKey leaves the previous productKey_str in place.
                            if (((string)authobject.productKey).Length > 0)
                            {
                                productKey_str = authobject.productKey;
                            }


                        }

                        //序列号
                        if (received_str.IndexOf("SN") > -1)
                        {
                            // Any text containing the letters SN enters this block. Text that is
                            // not JSON throws here, which ends the parsing for this notification.
                            dynamic authobject = JsonConvert.DeserializeObject(received_str);

                            info_sn_str = authobject.SN;
                        }

                        //        version
                        if (received_str.IndexOf("version") > -1)
                        {
                            dynamic authobject = JsonConvert.DeserializeObject(received_str);

                            info_version_str = authobject.version;
                        }

                        //品牌
                        if (received_str.IndexOf("brand") > -1)
                        {
                            dynamic authobject = JsonConvert.DeserializeObject(received_str);

                            // An empty brand leaves info_brand_str unchanged, so the V8 test above
                            // keeps using the last non-empty brand.
                            if (((string)authobject.brand).Length > 0)
                            {
                                info_brand_str = authobject.brand;
                            }
                        }

                        //CPI_list
                        if (received_str.IndexOf("CPI_list") > -1)
                        {
                            dynamic authobject = JsonConvert.DeserializeObject(received_str);

                            // An empty CPI_list leaves the previous list in place.
                            if (((string)authobject.CPI_list).Length > 0)
                            {
                                info_cpilist_str = authobject.CPI_list;
                            }
                        }

                        //CPI
                        if (received_str.IndexOf("CPI") > -1)
                        {
                            dynamic authobject = JsonConvert.DeserializeObject(received_str);

                            // A CPI_list payload also contains the text CPI, so it reaches this
                            // block as well. Without a CPI key the dynamic lookup gives null, the
                            // ?? turns it into an empty string, and info_cpi_str stays as it was.
                            if (((string)authobject.CPI ?? "").Length > 0)
                            {
                                info_cpi_str = authobject.CPI;
                            }
                        }

                        //Batterypower 电量
                        if (received_str.IndexOf("battery_power") > -1)
                        {
                            dynamic authobject = JsonConvert.DeserializeObject(received_str);
                            // An empty battery_power value leaves info_bat_str unchanged.
                            if (((string)authobject.battery_power).Length > 0)
                            {
                                info_bat_str = authobject.battery_power;
                            }
                        }

                        //十六进制命令
                        string hex_str = BitConverter.ToString(data).Replace("-", "");
                        Console.WriteLine(hex_str);
                        // BitConverter writes two uppercase hex characters per byte, so bytes 0x22
                        // 0x02 0x10 become "220210". The markers below are matched anywhere in
                        // this text, not only at its start.
                        cmd_hexstring = hex_str;
                        //返回版本类型
                        if (cmd_hexstring.Contains("960200"))
                        {
                            // A packet containing this marker reports success through
                            // m_back_getSetconfig. Parsing then continues, and the step thread
                            // still starts.
                            m_back_getSetconfig("success");


                        }

                        //返回mousebrand MAC地址
                        if (cmd_hexstring.Contains("220210"))
                        {
                            // Brand is taken from bytes 5 to 8. When byte 7 is zero, only bytes 5
                            // and 6 are used and '0' characters are stripped. The address is hex
                            // characters 26 to 37, which are bytes 13 to 18, so the packet must be
                            // at least 19 bytes long.
                            if (data[7] == 0)
                            {
                                info_brand_str = Encoding.UTF8.GetString(data, 5, 2).Replace("0", "");
                            }
                            else
                            {
                                // A non-zero byte 7 keeps all four brand bytes as text, zero
                                // characters included.
                                info_brand_str = Encoding.UTF8.GetString(data, 5, 4);
                            }

                            string str_mac = cmd_hexstring.Substring(26, 12);

                            File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", info_brand_str + "info_brand_str...\n");

                            info_mac_str = str_mac;
                        }


                        //返回MAC ADDRESS
                        if (cmd_hexstring.Contains("9C0206"))
                        {
                            int iver1 = data[3];
                            int iver2 = data[4];
                            // The version is read from byte 4 as the major part and byte 3 as the
                            // minor. For example, data[3]=3 and data[4]=2 give "v2.3".
                            info_version_str = "v" + iver2.ToString() + "." + iver1.ToString();

                            //当前DPI
                            int temp_dpi = data[5];

                            //电量
                            int batpower = data[8];
                            // Byte 8 is stored as its plain decimal value, so this packet must be
                            // at least 9 bytes long.
                            info_bat_str = batpower.ToString();

                            // The address from id_mouse is used only when that string is longer
                            // than 40 characters. In that case its last 17 characters, the device's
                            // address after the adapter's, have their colons removed and are
                            // upper-cased, so "AA:BB:CC:DD:EE:FF" becomes "AABBCCDDEEFF".
                            if (id_mouse.Length > 40)
                            {
                                string str_mac = id_mouse.Substring(id_mouse.Length - 17, 17).Replace(":", "").ToUpper();

                                info_mac_str = str_mac;
                                File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", str_mac + "id_mouse...\n");

                            }

                            // Only levels 1 to 4 are mapped, to 800, 1200, 1800 and 2400. Any
                            // other byte value leaves info_cpi_str at its previous value.
                            if (temp_dpi == 1)
                            {
                                info_cpi_str = "800";
                            }
                            if (temp_dpi == 2)
                            {
                                info_cpi_str = "1200";
                            }
                            if (temp_dpi == 3)
                            {
                                info_cpi_str = "1800";
                            }
                            if (temp_dpi == 4)
                            {
                                info_cpi_str = "2400";
                            }
                            // Logs the battery value, version and raw DPI level for each packet of
                            // this type.
                            File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", batpower.ToString() + info_version_str + "temp_dpi" + temp_dpi + "...\n");
                        }

                        // The markers are tested in this fixed order, and the first match replaces
                        // the whole command. A packet holding two markers uses the earlier one,
                        // and a packet with none sends its own hex text on unchanged.
                        if (cmd_hexstring.Contains("9F020109"))
                        {
                            cmd_hexstring = "0A67FF18BC2100040101C045028A0FA5";

                        }
                        else if (cmd_hexstring.Contains("9F020110"))
                        {
                            cmd_hexstring = "0A67FF18BC2200040101C045028A0FA5";
                        }
                        else if (cmd_hexstring.Contains("9F020101"))
                        {
                            cmd_hexstring = "0A67FF18BC3100040101C045028A0FA5";
                        }
                        else if (cmd_hexstring.Contains("9F020102"))
                        {
                            cmd_hexstring = "0A67FF18BC3200040101C045028A0FA5";
                        }
                        else if (cmd_hexstring.Contains("9F020103"))
                        {
                            cmd_hexstring = "0A67FF18BC4200040101C045028A0FA5";
                        }
                        else if (cmd_hexstring.Contains("9F020111"))
                        {
                            cmd_hexstring = "0A67FF18BC2500040101C045028A0FA5";
                        }
                        else if (cmd_hexstring.Contains("9F020112"))
                        {
                            cmd_hexstring = "0A67FF18BC2600040101C045028A0FA5";
                        }
                        else if (cmd_hexstring.Contains("9F020106"))
                        {
                            cmd_hexstring = "0A67FF18BC4300040101C045028A0FA5";
                        }
                        else if (cmd_hexstring.Contains("9F020113"))
                        {
                            cmd_hexstring = "0A67FF18BC2700040101C045028A0FA5";
                        }
                        else if (cmd_hexstring.Contains("9F020114"))
                        {
                            cmd_hexstring = "0A67FF18BC2800040101C045028A0FA5";
                        }

                        else if (cmd_hexstring.Contains("05FFF1FEC09F0104"))
                        {
                            // The longer 05FFF1FEC09F01 markers are tested only after none of the
                            // 9F02 markers above matched.
                            cmd_hexstring = "0A67FF18BC3500040101C045028A0FA5";
                        }
                        else if (cmd_hexstring.Contains("05FFF1FEC09F0105"))
                        {
                            cmd_hexstring = "0A67FF18BC3600040101C045028A0FA5";
                        }
                        else if (cmd_hexstring.Contains("05FFF1FEC09F0107"))
                        {
                            cmd_hexstring = "0A67FF18BC3700040101C045028A0FA5";
                        }
                        else if (cmd_hexstring.Contains("05FFF1FEC09F0108"))
                        {
                            cmd_hexstring = "0A67FF18BC3800040101C045028A0FA5";
                        }

                        // A new thread is started for every parsed notification, and nothing here
                        // waits for or limits earlier ones. Each thread is handed this
                        // notification's command, so a later notification cannot overwrite it.
                        System.Threading.Thread stepthread = new System.Threading.Thread(this.sendcmdth);

                        // The value passed to sendcmdth is either one of the fixed command strings
                        // above or the full hex text of this packet.
                        stepthread.Start(cmd_hexstring);

                    }
                    catch (Exception ex)
                    {
                        // Only the exception message is printed. Fields set before the failure
                        // keep their new values, and no step thread is started.
                        Console.WriteLine(ex.Message);
                    }



                }).Invoke();

            }




        }


    }



}
