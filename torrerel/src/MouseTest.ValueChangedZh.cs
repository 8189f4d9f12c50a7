/*
 * Handles values pushed by a BLE GATT characteristic for the device at index current_id_test,
 * reading shared per-device arrays instead of the sender argument. Each payload is copied to bytes
 * and decoded as UTF-8. Text with both braces is treated as JSON: it is logged to the user
 * app-data debug file, and recognized keys are copied into the class's shared info, credential and
 * connection fields, with MAC and deviceSecret replies able to start authorization work. Other
 * payloads go as raw bytes to stb_app_recv_data_from_device while either hs token or URL parameter
 * is empty.
 */
namespace torrerel
{
    using System;
    using System.Data;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;

    using Newtonsoft.Json;
    using Microsoft.VisualBasic;
    using Windows.Storage.Streams;
    using Windows.Security.Cryptography;
    using Windows.Devices.Bluetooth.GenericAttributeProfile;
    using Windows.Devices.Bluetooth;
    using static BLEComm.BLE_Info;
    public partial class MouseTest
    {

        /// <summary>
        /// Event handler for a characteristic value change; every lookup uses current_id_test, so a
        /// value from any sender is handled as if it came from the currently selected device.
        /// </summary>
        private void Characteristic_ValueChanged_zh(GattCharacteristic sender, global::Windows.Devices.Bluetooth.GenericAttributeProfile.GattValueChangedEventArgs args)
        {
            {
                // Without a registered callback characteristic for this index nothing is logged or
                // parsed.
                if (callback_Characteristic[current_id_test] == null)
                    return;
                global::Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristicProperties properties = callback_Characteristic[current_id_test].CharacteristicProperties;


                // Both flags can be set on one characteristic, in which case both console lines
                // are printed for the same value.
                if (properties.HasFlag(GattCharacteristicProperties.Indicate))
                {

                    Console.WriteLine("收到Indicate通知");


                }
                if (properties.HasFlag(GattCharacteristicProperties.Notify))
                {


                    Console.WriteLine("收到Notify通知");
                }

                // A second guard: the ble_Characteristic entry for the index must also exist
                // before the payload is read.
                if (ble_Characteristic[current_id_test] == null)
                    return;


                // The lambda is invoked synchronously with Invoke, so all parsing, file writes and
                // callbacks below run on the thread that raised the event.
                new Action(() =>
                {

                    global::Windows.Storage.Streams.IBuffer data = args.CharacteristicValue;

                    String dataFormat_str = "";
                    BLEComm.BLE_Info.FormatValueByPresentation(data, presentationFormat[current_id_test], out dataFormat_str);
                    {

                        // Any exception here is written to the console, which covers malformed JSON,
                        // a null field passed to Length, and file write failures. The rest of the
                        // message is then not processed.
                        try
                        {

                            Byte[] receivedData;
                            // Copies the IBuffer contents into a new managed array, which is used
                            // both for text decoding and for the raw-byte path.
                            CryptographicBuffer.CopyToByteArray(data, out receivedData);


                            Console.WriteLine(Encoding.UTF8.GetString(receivedData));

                            string s = Encoding.UTF8.GetString(receivedData);
                            // Only substring presence is tested, so any text holding one '{' and
                            // one '}' anywhere counts as JSON; text with just one of them falls to
                            // the raw-byte branch.
                            if (s.Contains("{") == true && s.Contains("}") == true)
                            {

                                File.AppendAllText(Application.UserAppDataPath + @"\logbledebug.txt", "jsondatazh blue check12...\n");
                                // A reply that carries a secret is not written to the log.
                                bool secret_reply = s.Contains("secretKey") || s.Contains("deviceSecret");
                                // The full text goes to the log only when neither secret key name
                                // appears in it.
                                if (!secret_reply)
                                {
                                    File.AppendAllText(Application.UserAppDataPath + @"\logbledebug.txt", s + "\n");
                                }
                                // The threshold is on the byte count, not the character count; a
                                // short reply such as "{}" (2 bytes) is logged but not parsed.
                                if (receivedData.Length > 5)
                                {
                                    String jsonparam_s = Encoding.UTF8.GetString(receivedData);

                                    // The first parsed JSON reply marks the link as connected and
                                    // stops device discovery; later replies skip this because
                                    // ble_connect stays true.
                                    if ((ble_connect != true))
                                    {
                                        ble_connect = true;
                                        File.AppendAllText(Application.UserAppDataPath + @"\logbledebug.txt", (secret_reply ? "" : s) + "zh ble_connect check12...\n");
                                        this.StopBleDeviceWatcher();
                                    }
                                    // Each key test is a plain substring match, so one message can
                                    // enter several branches below, and it is deserialized again
                                    // in each branch it matches.
                                    if (jsonparam_s.IndexOf("secretKey") > -1)
                                    {
                                        dynamic obj = JsonConvert.DeserializeObject(jsonparam_s);

                                        secretKey_str = Convert.ToString(obj.secretKey);

                                    }
                                    if (jsonparam_s.IndexOf("deviceSecret") > -1)
                                    {
                                        dynamic obj = JsonConvert.DeserializeObject(jsonparam_s);
                                        deviceSecret_str = Convert.ToString(obj.deviceSecret);
                                        // auth_ready is set as soon as a deviceSecret arrives,
                                        // before the secret is checked.
                                        auth_ready = true;

                                        bool is_device_check = check_secret(deviceSecret_str);


                                        // Activation starts directly only if the secret is exactly
                                        // 32 characters and check_secret accepts it; otherwise the
                                        // device is registered first.
                                        if ((deviceSecret_str.Length == 32) && is_device_check)
                                        {
                                            Console.WriteLine("startAuth...\n");
                                            this.thisLotactivate();
                                        }
                                        else
                                        {
                                            // A register result of "20000" leads to activation;
                                            // any other result reports "fail" through
                                            // m_back_getAuth.
                                            if (this.thisLotRegister() == "20000")
                                            {
                                                this.thisLotactivate();
                                            }
                                            else
                                            {

                                                m_back_getAuth("fail");
                                                Console.WriteLine("Auth failed...\n");
                                            }

                                        }


                                    }
                                    if (jsonparam_s.IndexOf("MAC") > -1)
                                    {
                                        dynamic obj = JsonConvert.DeserializeObject(jsonparam_s);
                                        Console.WriteLine(obj.MAC);
                                        // deviceId_str is overwritten on every MAC reply, but
                                        // info_mac_str changes only when the new value is
                                        // non-empty.
                                        deviceId_str = Convert.ToString(obj.MAC);
                                        if (deviceId_str.Length > 0)
                                        {
                                            info_mac_str = deviceId_str;
                                        }
                                        // The MAC lotBusinessAuth asked for starts the query sequence that leads to activation.
                                        if (activeble_test)
                                        {
                                            activeble_test = false;
                                            // The flag is cleared before the thread starts, so one
                                            // setting of activeble_test starts auth_data only
                                            // once.
                                            new System.Threading.Thread(auth_data).Start();
                                        }
                                    }
                                    if (jsonparam_s.IndexOf("productKey") > -1)
                                    {
                                        dynamic obj = JsonConvert.DeserializeObject(jsonparam_s);
                                        Console.WriteLine(obj.productKey);
                                        if (Convert.ToString(obj.productKey).Length > 0)
                                        {
                                            productKey_str = Convert.ToString(obj.productKey);
                                        }
                                    }
                                    if (jsonparam_s.IndexOf("SN") > -1)
                                    {
                                        dynamic obj = JsonConvert.DeserializeObject(jsonparam_s);
                                        Console.WriteLine(obj.SN);
                                        // Convert.ToString turns the dynamic JSON value into text
                                        // before the character cleanup.
                                        string sn_raw = Convert.ToString(obj.SN);
                                        char[] cs = sn_raw.ToCharArray();
                                        for (int i = 0; i < sn_raw.Length; i++)
                                        {

                                            // Any character with a code above 200 is replaced by
                                            // '1'; for example 'é' (233) becomes '1', while ASCII
                                            // digits and letters stay as they are.
                                            if (cs[i] > 200)
                                            {
                                                cs[i] = '1';
                                            }

                                        }

                                        // sn_str is assigned inside the WriteLine call and is
                                        // overwritten even when empty; info_sn_str keeps its old
                                        // value in that case.
                                        Console.WriteLine(sn_str = new string(cs));
                                        if (sn_str.Length > 0)
                                        {
                                            info_sn_str = sn_str;
                                        }
                                    }
                                    if (jsonparam_s.IndexOf("version") > -1)
                                    {
                                        dynamic obj = JsonConvert.DeserializeObject(jsonparam_s);
                                        Console.WriteLine(obj.version);
                                        // Unlike the neighbouring fields, version is stored with
                                        // no emptiness check, so an empty value replaces the
                                        // previous one.
                                        info_version_str = Convert.ToString(obj.version);
                                    }
                                    if (jsonparam_s.IndexOf("brand") > -1)
                                    {
                                        dynamic obj = JsonConvert.DeserializeObject(jsonparam_s);
                                        Console.WriteLine(obj.brand);
                                        if (Convert.ToString(obj.brand).Length > 0)
                                        {
                                            info_brand_str = Convert.ToString(obj.brand);
                                        }
                                    }
                                    // This key must be tested on its own because its name contains
                                    // "CPI"; a CPI_list message therefore also enters the CPI
                                    // branch below.
                                    if (jsonparam_s.IndexOf("CPI_list") > -1)
                                    {
                                        dynamic obj = JsonConvert.DeserializeObject(jsonparam_s);

                                        Console.WriteLine(obj.CPI_list);
                                        if (Convert.ToString(obj.CPI_list).Length > 0)
                                        {
                                            info_cpilist_str = Convert.ToString(obj.CPI_list);
                                        }
                                    }
                                    if (jsonparam_s.IndexOf("CPI") > -1)
                                    {
                                        dynamic obj = JsonConvert.DeserializeObject(jsonparam_s);
                                        Console.WriteLine(obj.CPI);
                                        // For a message that only matched through "CPI_list",
                                        // info_cpi_str is left unchanged unless the CPI value read
                                        // here is non-empty.
                                        if (Convert.ToString(obj.CPI).Length > 0)
                                        {
                                            info_cpi_str = Convert.ToString(obj.CPI);
                                        }
                                    }
                                    if (jsonparam_s.IndexOf("battery_power") > -1)
                                    {
                                        dynamic obj = JsonConvert.DeserializeObject(jsonparam_s);
                                        Console.WriteLine(obj.battery_power);
                                        if (Convert.ToString(obj.battery_power).Length > 0)
                                        {
                                            info_bat_str = Convert.ToString(obj.battery_power);
                                        }
                                    }
                                    // After the fields above are updated, every parsed JSON
                                    // message longer than 5 bytes is also passed whole to the info
                                    // callback when one is set.
                                    if (m_back_getInfo != null)
                                    {
                                        if (jsonparam_s.Length > 0) m_back_getInfo(jsonparam_s);
                                    }
                                    // A message mentioning set_config anywhere is reported as a
                                    // successful configuration write.
                                    if (jsonparam_s.Contains("set_config") == true)
                                    {

                                        m_back_getSetconfig("success");
                                    }

                                }

                            }
                            else
                            {
                                // Raw bytes reach the device-data handler only while the token or
                                // URL parameter is still empty; once both are set, non-JSON
                                // payloads are dropped.
                                if ((hs_token_str.Length < 1 || hs_urlparam_str.Length < 1))
                                {

                                    File.AppendAllText(Application.UserAppDataPath + @"\logbledebug.txt", "hsdatazh blue check12...\n");
                                    stb_app_recv_data_from_device(receivedData, (uint)(receivedData.Length));
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            // Only the exception message is printed; the stack trace is not kept,
                            // and fields assigned before the failure keep their new values.
                            Console.WriteLine(ex.Message);
                        }

                    }

                }).Invoke();

            }

        }
    }
}
