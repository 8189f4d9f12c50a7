/*
 * Handles value-changed events from a BLE characteristic of the mouse under test and reacts to the
 * JSON text the device sends. Each payload is decoded as UTF-8 and scanned for known key names,
 * and the matching values are stored in fields of the partial class. A deviceSecret reply also
 * drives the authorisation path through check_secret, thisLotRegister and thisLotactivate. Each
 * message that gets through the key checks then goes to onDeviceGetInfo and, if set, to the
 * m_back_getInfo callback. Nothing happens until callback_Characteristic[current_id_test] is set.
 */
using BLEComm;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Windows.Forms;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;
using System.Text;
using Microsoft.CSharp.RuntimeBinder;
using Application = System.Windows.Forms.Application;

namespace torrerel
{
    public partial class MouseTest
    {

        /// <summary>
        /// The Action built below is invoked at once, so all parsing runs synchronously inside this
        /// event call.
        /// </summary>
        private void Characteristic_ValueChangedA(Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            if (callback_Characteristic[current_id_test] == null)
            {
                return;
            }
            // The Indicate and Notify lines only log which properties the stored characteristic
            // has. These properties come from callback_Characteristic[current_id_test], not from
            // sender.
            GattCharacteristicProperties gattCharacteristicProperties = callback_Characteristic[current_id_test].CharacteristicProperties;
            if (gattCharacteristicProperties.HasFlag(GattCharacteristicProperties.Indicate))
            {
                Console.WriteLine("收到Indicate通知");
            }
            if (gattCharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
            {
                Console.WriteLine("收到Notify通知");
            }
            if (ble_Characteristic != null)
            {
                new Action(delegate
                    {
                        IBuffer buffer = args.CharacteristicValue;//接收到的数据
                        string formatted_str = "";
                        // formatted_str receives the presentation-format decoding, while the key
                        // scan below works on the raw bytes.
                        BLE_Info.FormatValueByPresentation(buffer, presentationFormat[count_service_save], out formatted_str);

                        // Any failure inside, including bad JSON or a missing key under dynamic
                        // access, is written to the console and the rest of the message is ignored.
                        try
                        {
                            byte[] byteArr;
                            CryptographicBuffer.CopyToByteArray(buffer, out byteArr); //将Characteristic的值转换为byte[]
                            string received_str;
                            Console.WriteLine(Encoding.UTF8.GetString(byteArr));
                            // Payloads of five bytes or fewer are only printed. A minimal JSON
                            // object such as {"a":1} is already seven bytes.
                            if (byteArr.Length > 5)
                            {
                                received_str = Encoding.UTF8.GetString(byteArr);
                                // Each key test is a plain substring search, so one message can
                                // enter several of the blocks below, and each block parses the
                                // whole text again. A key name that appears only inside a value
                                // also enters its block.
                                if (received_str.IndexOf("secretKey") > -1) //执行鉴权
                                {
                                    dynamic obj_json = JsonConvert.DeserializeObject(received_str);
                                    secretKey_str = obj_json.secretKey;
                                }
                                if (received_str.IndexOf("deviceSecret") > -1) //执行鉴权
                                {
                                    dynamic obj_json = JsonConvert.DeserializeObject(received_str);
                                    deviceSecret_str = obj_json.deviceSecret;
                                    // auth_ready is set as soon as a deviceSecret arrives, whether
                                    // or not the checks below succeed.
                                    auth_ready = true;
                                    // The single & evaluates check_secret even when the length is
                                    // not 32. A 32-character secret that passes check_secret leads
                                    // straight to activation. Otherwise registration is tried: a
                                    // return of "20000" also leads to activation, and anything
                                    // else reports "fail" through m_back_getAuth.
                                    if (deviceSecret_str.Length == 32 & check_secret(deviceSecret_str))
                                    {
                                        Console.WriteLine("startAuth...\n");
                                        thisLotactivate();  //执行激活
                                    }
                                    else if (thisLotRegister() == "20000")
                                    {
                                        thisLotactivate();  //执行激活
                                    }
                                    else
                                    {
                                        m_back_getAuth("fail");
                                        Console.WriteLine("Auth failed...\n");
                                    }
                                }
                                if (received_str.IndexOf("MAC") > -1)//获取设备MAC
                                {
                                    dynamic obj_json = JsonConvert.DeserializeObject(received_str);
                                    Console.WriteLine(obj_json.MAC);
                                    deviceId_str = obj_json.MAC;
                                    // An empty MAC string still overwrites deviceId_str but leaves
                                    // info_mac_str at its previous value.
                                    if (deviceId_str.Length > 0)
                                    {
                                        info_mac_str = deviceId_str;
                                    }
                                }
                                if (received_str.IndexOf("productKey") > -1)
                                {
                                    dynamic obj_json = JsonConvert.DeserializeObject(received_str);
                                    Console.WriteLine(obj_json.productKey);
                                    // An empty productKey leaves the previously stored
                                    // productKey_str in place; the brand, CPI_list and
                                    // battery_power blocks below follow the same rule.
                                    if (((string)obj_json.productKey).Length > 0)
                                    {
                                        productKey_str = obj_json.productKey;
                                    }
                                }
                                if (received_str.IndexOf("SN") > -1)
                                {
                                    dynamic obj_json = JsonConvert.DeserializeObject(received_str);
                                    Console.WriteLine(obj_json.SN);
                                    string sn_raw = obj_json.SN;
                                    char[] sn_char = sn_raw.ToCharArray();
                                    for (int i_tmp = 0; i_tmp < sn_raw.Length; i_tmp++)
                                    {
                                        // Characters with a code above 200 are replaced with '1'.
                                        // For example, an SN of "ABé" (é is 233) becomes "AB1",
                                        // while ASCII characters pass unchanged.
                                        if (sn_char[i_tmp] > 200)
                                        {     //不合规
                                            sn_char[i_tmp] = '1';
                                        }
                                    }
                                    Console.WriteLine(sn_str = new string(sn_char));
                                    if (sn_str.Length > 0)
                                    {
                                        info_sn_str = sn_str;
                                    }
                                }
                                // Unlike most fields here, version is stored even when empty or
                                // null.
                                if (received_str.IndexOf("version") > -1)
                                {
                                    dynamic obj_json = JsonConvert.DeserializeObject(received_str);
                                    Console.WriteLine(obj_json.version);
                                    info_version_str = obj_json.version;
                                }
                                if (received_str.IndexOf("brand") > -1)
                                {
                                    dynamic obj_json = JsonConvert.DeserializeObject(received_str);
                                    Console.WriteLine(obj_json.brand);
                                    if (((string)obj_json.brand).Length > 0)
                                    {
                                        info_brand_str = obj_json.brand;
                                    }
                                }
                                if (received_str.IndexOf("CPI_list") > -1)
                                {
                                    dynamic obj_json = JsonConvert.DeserializeObject(received_str);
                                    Console.WriteLine(obj_json.CPI_list);
                                    if (((string)obj_json.CPI_list).Length > 0)
                                    {
                                        info_cpilist_str = obj_json.CPI_list;
                                    }
                                }
                                // "CPI_list" also contains "CPI", so a CPI_list message reaches
                                // this block too. With no CPI key, the ?? "" turns the null into
                                // an empty string, so nothing throws and info_cpi_str keeps its
                                // value.
                                if (received_str.IndexOf("CPI") > -1)
                                {
                                    dynamic obj_json = JsonConvert.DeserializeObject(received_str);
                                    Console.WriteLine(obj_json.CPI);
                                    if (((string)obj_json.CPI ?? "").Length > 0)
                                    {
                                        info_cpi_str = obj_json.CPI;
                                    }
                                }
                                if (received_str.IndexOf("battery_power") > -1)
                                {
                                    dynamic obj_json = JsonConvert.DeserializeObject(received_str);
                                    Console.WriteLine(obj_json.battery_power);
                                    if (((string)obj_json.battery_power).Length > 0)
                                    {
                                        info_bat_str = obj_json.battery_power;
                                    }
                                }
                                // Reached only when no block above threw. Each such message is
                                // passed whole to onDeviceGetInfo, then to m_back_getInfo if a
                                // callback is registered.
                                onDeviceGetInfo(received_str);
                                if (m_back_getInfo != null)
                                {
                                    if (received_str.Length > 0)
                                    {
                                        m_back_getInfo(received_str);
                                    }
                                }
                                // Any message containing the text set_config is reported as a
                                // successful configuration through m_back_getSetconfig.
                                if (received_str.Contains("set_config"))
                                {
                                    m_back_getSetconfig("success");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                        }
                    }
                    )();
            }
        }
    }
}
