/*
 * Reads the info HID collection on its own thread and turns its reports into device details,
 * authentication and, for type 2 mice, button commands. TransfersThreadInfo loops on
 * ReceiveUSBDataInfo until a read returns 0, reassembling JSON texts and SDK packets that span
 * several reports and filling the shared info_* and key fields. When a deviceSecret arrives, it
 * chooses between activation, registration and login, using a per-device secret file that
 * DeviceSecretFilePath locates. It writes the same cmd_hexstring and drives the same waveSource as
 * TransfersThread, so both loops share that state.
 */
using System;
using System.Text;
using System.IO;
using System.Linq;
using System.Threading;
using CyUSB;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Dynamic;
using NAudio.Wave;

using elecUSBMouse;



namespace elecUSBMouse
{
    public partial class MOUSEUSB
    {
        /// <summary>
        /// Runs while bRunningInfo is set and ends on the first empty read. Each 100-byte report is
        /// seen both as text (reportText) and as 200 hex characters (hexString). Buffers declared
        /// before the loop carry partial data between reports: rbuf11 and datalen2 for JSON, rbuf2
        /// and dat_lens for SDK packets, rbuf1 and datalen1 for the path without hs_type.
        /// tempStroing holds one report that is waiting for its closing brace.
        /// </summary>
        public void TransfersThreadInfo()
        {
            File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + "\\logdebug.txt", "TransfersThreadInfo....\n");
            byte[] rbuf = new byte[100];
            byte[] rbuf1 = new byte[200];
            int datalen1 = 0;
            string tempStroing = "";
            byte[] rbuf11 = new byte[200];
            byte[] rbuf2 = new byte[200];
            int datalen2 = 0;
            int dat_lens = 0;
            while (bRunningInfo)
            {
                Array.Clear(rbuf, 0, rbuf.Length);
                int numBytes = ReceiveUSBDataInfo(rbuf);
                if (numBytes == 0)
                {
                    break;
                }
                // All 100 bytes are decoded, NUL padding included, so reportText is never empty
                // unless a delivered SDK packet clears it below.
                string reportText = Encoding.Default.GetString(rbuf);
                string hexString = BitConverter.ToString(rbuf).Replace("-", "");



                // rcv_string_value receives a complete JSON text from any of the reassembly paths
                // and stays empty when a report only adds a piece.
                string rcv_string_value = "";

                if (hs_type)
                {

                    // Type 2 payload starts at report byte 2, and hex 7B and 7D are '{' and '}'.
                    // Both in one report means a whole JSON text; 7B alone starts one in rbuf11,
                    // and 7D alone ends a pending one. Any other report continues the pending text
                    // or, when nothing is pending and the 05FFF1F marker is absent, forms an SDK
                    // packet.
                    if (type_mouse == 2 && !hexString.Contains("05120A270056"))
                    {
                        if (hexString.Contains("05127B") && hexString.Contains("7D"))
                        {
                            rcv_string_value = Encoding.Default.GetString(rbuf, 2, (numBytes - 2));
                            onCmdGetInfo(rbuf);
                            datalen2 = 0;
                        }
                        else if (hexString.Contains("05127B") && !hexString.Contains("7D"))
                        {
                            // rbuf11 holds 200 bytes; a piece that would overflow restarts the
                            // text at offset 0, and the earlier prefix is lost.
                            if (datalen2 + 19 > rbuf11.Length)
                            {
                                datalen2 = 0;
                            }
                            Array.Copy(rbuf, 2, rbuf11, datalen2, 19);
                            datalen2 += 19;
                        }
                        else if (!hexString.Contains("05127B") && hexString.Contains("7D") &&datalen2 > 0)
                        {
                            // Payload offset of the closing brace: the hex index halved, minus the
                            // 2 header bytes. Example: '}' at byte 6 is hex index 12, which gives
                            // 4, so 5 bytes are appended.
                            int j = (hexString.IndexOf("7D") / 2) - 2;
                            if (datalen2 + j + 1 <= rbuf11.Length)
                            {
                                Array.Copy(rbuf, 2, rbuf11, datalen2, j + 1);
                                datalen2 += j + 1;
                                rcv_string_value = Encoding.Default.GetString(rbuf11, 0, datalen2);
                            }
                            // datalen2 is reset even when the tail did not fit, so an oversized
                            // text is dropped instead of being carried into the next one.
                            datalen2 = 0;
                        }
                        else if (datalen2 > 0)
                        {
                            if (datalen2 + 19 > rbuf11.Length)
                            {
                                datalen2 = 0;
                            }
                            else
                            {
                                Array.Copy(rbuf, 2, rbuf11, datalen2, 19);
                                Encoding.Default.GetString(rbuf, 2, (numBytes - 2));
                                datalen2 += 19;
                            }
                        }
                        else if (datalen2 == 0 & !hexString.Contains("05FFF1F"))
                        {
                            // The packet length is the payload before the first 0000, computed as
                            // (index + 1) / 2 - 2; for example, 0000 at index 24 gives 10 bytes.
                            // Under 18 bytes the packet ends here and is joined with anything
                            // saved in rbuf2 before it goes to stb_app_recv_data_from_device.
                            // Otherwise the piece is saved while rbuf2 has room, or the partial
                            // packet is discarded.
                            int j = ((hexString.IndexOf("0000") + 1) / 2) - 2;
                            if (j < 1)
                            {
                                Console.WriteLine(hexString);
                            }
                            if (j < 18)
                            {
                                byte[] buff = new byte[j + dat_lens];
                                if (dat_lens == 0)
                                {
                                    Array.Copy(rbuf, 2, buff, 0, j);
                                }
                                else
                                {
                                    Array.Copy(rbuf2, 0, buff, 0, dat_lens);
                                    Array.Copy(rbuf, 2, buff, dat_lens, j);
                                }
                                if (j == 7 && dat_lens != 38)
                                {
                                    Console.WriteLine(hexString);
                                }
                                stb_app_recv_data_from_device(buff, (UInt32)(buff.Length));
                                dat_lens = 0;
                            }
                            else if (dat_lens + j <= rbuf2.Length)
                            {
                                Array.Copy(rbuf, 2, rbuf2, dat_lens, j);
                                dat_lens += j;
                            }
                            else
                            {
                                dat_lens = 0;
                            }

                        }
                    }
                    // Type 1 uses the same scheme but with the payload at report byte 1. Offsets
                    // therefore subtract 1 instead of 2, and the start marker is 007B.
                    if (type_mouse == 1 && !hexString.Contains("05120A270056"))
                    {
                        if (hexString.Contains("007B") && hexString.Contains("7D"))
                        {
                            rcv_string_value = Encoding.Default.GetString(rbuf, 1, (numBytes - 1));
                            Console.WriteLine(rcv_string_value);
                            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", datalen1 + ":" + rcv_string_value.Length + "hs_test_read_save……\n");
                            datalen2 = 0;
                        }
                        else if (hexString.Contains("007B") && !hexString.Contains("7D"))
                        {
                            if (datalen2 + 19 > rbuf11.Length)
                            {
                                datalen2 = 0;
                            }
                            Array.Copy(rbuf, 1, rbuf11, datalen2, 19);
                            datalen2 += 19;
                        }
                        else if (!hexString.Contains("007B") && hexString.Contains("7D") && datalen2 > 0)
                        {
                            // Example: '}' at byte 6 is hex index 12, so j is 5 and 6 payload
                            // bytes, bytes 1 to 6, are appended.
                            int j = (hexString.IndexOf("7D") / 2) - 1;
                            if (datalen2 + j + 1 <= rbuf11.Length)
                            {
                                Array.Copy(rbuf, 1, rbuf11, datalen2, j + 1);
                                datalen2 += j + 1;

                                rcv_string_value = Encoding.Default.GetString(rbuf11, 0, datalen2);
                                Console.WriteLine(rcv_string_value);
                                File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", datalen1 + ":" + rcv_string_value.Length + "hs_test_read_save……\n");
                            }
                            datalen2 = 0;
                        }
                        else if (datalen2 > 0)
                        {
                            if (datalen2 + 19 > rbuf11.Length)
                            {
                                datalen2 = 0;
                            }
                            else
                            {
                                Array.Copy(rbuf, 1, rbuf11, datalen2, 19);
                                Console.WriteLine(Encoding.Default.GetString(rbuf, 2, (numBytes - 2)));
                                datalen2 += 19;
                            }
                        }
                        else if (datalen2 == 0)
                        {
                            // Type 1 packet length is (index of 0000 + 1) / 2 - 1, and anything
                            // under 64 bytes counts as complete. Example: 0000 at index 12 gives 5
                            // bytes copied from byte 1. A length of 1 is raised to 2, so the
                            // shortest packet forwarded here is two bytes.
                            int j = ((hexString.IndexOf("0000") + 1) / 2) - 1;
                            if (j < 1)
                            {
                                Console.WriteLine(hexString);
                            }
                            if (j == 1)
                            {
                                j = 2;
                            }


                            if (j < 64)
                            {
                                byte[] buff = new byte[j + dat_lens];
                                if (dat_lens == 0)
                                {
                                    Array.Copy(rbuf, 1, buff, 0, j);
                                }
                                else
                                {
                                    Array.Copy(rbuf2, 0, buff, 0, dat_lens);
                                    Array.Copy(rbuf, 1, buff, dat_lens, j);
                                }
                                if (j == 7 && dat_lens != 38)
                                {
                                    Console.WriteLine(hexString);
                                }
                                Console.WriteLine("index_end:" + buff.Length);

                                stb_app_recv_data_from_device(buff, (UInt32)(buff.Length));
                                // Clearing reportText keeps the type 1 text handling below from
                                // treating this packet as JSON as well.
                                reportText = "";
                                dat_lens = 0;
                            }
                            else if (dat_lens + j <= rbuf2.Length)
                            {
                                Console.WriteLine("save_index_end:" + j);
                                Array.Copy(rbuf, 1, rbuf2, dat_lens, j);
                                dat_lens += j;

                            }
                            else
                            {
                                dat_lens = 0;
                            }



                        }

                    }

                }
                else
                {
                    // Without hs_type, a report containing 0512 adds its payload from byte 2 up to
                    // the first 00 into rbuf1, and an odd hex index is rounded up to the next byte
                    // boundary. Example: 00 first found at index 13 becomes 14, so 14 / 2 - 2 = 5
                    // bytes are appended. A report that also contains 7D releases the whole text
                    // and clears rbuf1.
                    if (hexString.Contains("0512"))
                    {
                        int index_end = hexString.IndexOf("00");
                        if (index_end % 2 != 0)
                        {
                            index_end = index_end + 1;
                        }
                        // If the piece would overflow the 200-byte rbuf1, the partial text is
                        // discarded and the piece starts at offset 0.
                        if (datalen1 + (index_end / 2 - 2) > rbuf1.Length)
                        {
                            datalen1 = 0;
                        }
                        Array.Copy(rbuf, 2, rbuf1, datalen1, (index_end / 2 - 2));
                        datalen1 = datalen1 + (index_end / 2 - 2);
                        if (hexString.Contains("7D"))
                        {
                            rcv_string_value = Encoding.Default.GetString(rbuf1, 0, datalen1);
                            datalen1 = 0;
                            Array.Clear(rbuf1, 0, rbuf1.Length);
                        }
                    }
                }

                // A complete text is parsed into a dynamic object; if parsing fails, item stays
                // null and the text is ignored. Each known key is first looked for in the raw text
                // and is copied only when its value is non-empty. A key missing from one message
                // therefore leaves the earlier value in place.
                if (rcv_string_value.Length > 0)
                {

                    dynamic item = null;
                    try
                    {
                        item = JsonConvert.DeserializeObject(rcv_string_value);

                    }
                    catch
                    {
                    }

                    string tempstring = "";
                    if (item != null)
                    {
                        {
                            if (rcv_string_value.Contains("battery_power"))
                            {

                                tempstring = item.battery_power;
                                if (!string.IsNullOrEmpty(tempstring))
                                {
                                    info_bat_str = tempstring;
                                }
                            }
                            if (rcv_string_value.Contains("MAC"))
                            {

                                tempstring = item.MAC;
                                if (!string.IsNullOrEmpty(tempstring))
                                {
                                    info_mac_str = tempstring;
                                }
                            }
                            if (rcv_string_value.Contains("brand"))
                            {

                                tempstring = item.brand;
                                if (!string.IsNullOrEmpty(tempstring))
                                {
                                    info_brand_str = tempstring;
                                }
                            }
                            if (rcv_string_value.Contains("version"))
                            {

                                tempstring = item.version;
                                if (!string.IsNullOrEmpty(tempstring))
                                {
                                    info_version_str = tempstring;
                                }
                            }
                            // The quotes around CPI keep this test from matching CPI_list, which
                            // has its own test below.
                            if (rcv_string_value.Contains("\"CPI\""))
                            {

                                tempstring = item.CPI;
                                if (!string.IsNullOrEmpty(tempstring))
                                {
                                    info_cpi_str = tempstring;
                                }
                            }
                            if (rcv_string_value.Contains("CPI_list"))
                            {

                                tempstring = item.CPI_list;
                                if (!string.IsNullOrEmpty(tempstring))
                                {
                                    info_cpilist_str = tempstring;
                                }
                            }
                           
                            if (rcv_string_value.Contains("SN"))
                            {

                                tempstring = item.SN;
                                if (!string.IsNullOrEmpty(tempstring))
                                {
                                    info_sn_str = tempstring;
                                }
                            }
                            if (rcv_string_value.Contains("productKey"))
                            {

                                tempstring = item.productKey;
                                if (!string.IsNullOrEmpty(tempstring))
                                {
                                    productKey_str = tempstring;
                                }
                            }
                            if (rcv_string_value.Contains("secretKey"))
                            {

                                tempstring = item.secretKey;
                                if (!string.IsNullOrEmpty(tempstring))
                                {
                                    secretKey_str = tempstring;
                                }
                            }
                            // A 32-character deviceSecret starts activation through
                            // thisLotactivate, whether it was just received or kept from an
                            // earlier message; shorter values are stored without activating.
                            if (rcv_string_value.Contains("deviceSecret"))
                            {

                                tempstring = item.deviceSecret;
                                if (tempstring.Length > 0)
                                {
                                    deviceSecret_str = tempstring;
                                }
                                if (deviceSecret_str.Length == 32)
                                {
                                    File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "start deviceSecret……\n");
                                    thisLotactivate();
                                }
                            }
                        }
                    }
                }

                // For type 1, every report not consumed as an SDK packet is also handled here as
                // text. A message may span two reports: one without '}' is kept in tempStroing and
                // put in front of the next report that has one. tempStroing is replaced, not
                // appended to, so only the single report before the closing one is joined.
                if (type_mouse == 1 && reportText.Length > 0)
                {
                    // Clears the accumulator used without hs_type so it never mixes with this
                    // path.
                    datalen1 = 0;
                    Array.Clear(rbuf1, 0, rbuf1.Length);
                    {
                        if (reportText.Length > 0 && reportText.Contains("}"))
                        {
                            if (tempStroing.Length > 0)
                            {
                                reportText = tempStroing + reportText;
                            }
                            dynamic item = null;
                            try
                            {
                                item = JsonConvert.DeserializeObject(reportText);
                            }
                            catch
                            {
                            }
                            String tempstring = "";
                            if (item != null)
                            {
                                {
                                    if (reportText.Contains("battery_power"))
                                    {
                                        tempstring = item.battery_power;

                                        if (!string.IsNullOrEmpty(tempstring))
                                        {
                                            info_bat_str = tempstring;
                                        }
                                    }
                                    if (reportText.Contains("MAC"))
                                    {

                                        tempstring = item.MAC;
                                        // deviceId_str takes the MAC value even when it is empty;
                                        // it names the secret file looked up below.
                                        deviceId_str = item.MAC;
                                        if (!string.IsNullOrEmpty(tempstring))
                                        {
                                            info_mac_str = tempstring;
                                        }
                                    }
                                    if (reportText.Contains("brand"))
                                    {
                                        tempstring = item.brand;
                                        if (!string.IsNullOrEmpty(tempstring))
                                        {
                                            info_brand_str = tempstring;
                                        }
                                    }
                                    if (reportText.Contains("version"))
                                    {
                                        tempstring = item.version;
                                        if (!string.IsNullOrEmpty(tempstring))
                                        {
                                            info_version_str = tempstring;
                                        }
                                    }
                                    if (reportText.Contains("\"CPI\""))
                                    {
                                        tempstring = item.CPI;
                                        if (!string.IsNullOrEmpty(tempstring))
                                        {
                                            info_cpi_str = tempstring;
                                        }
                                    }
                                    if (reportText.Contains("CPI_list"))
                                    {
                                        tempstring = item.CPI_list;
                                        if (!string.IsNullOrEmpty(tempstring))
                                        {
                                            info_cpilist_str = tempstring;
                                        }
                                    }
                                    if (reportText.Contains("SN"))
                                    {
                                        tempstring = item.SN;
                                        if (!string.IsNullOrEmpty(tempstring))
                                        {
                                            info_sn_str = tempstring;
                                        }
                                    }
                                    if (reportText.Contains("productKey"))
                                    {
                                        tempstring = item.productKey;
                                        if (!string.IsNullOrEmpty(tempstring))
                                        {
                                            productKey_str = tempstring;
                                        }
                                    }
                                    if (reportText.Contains("secretKey"))
                                    {
                                        tempstring = item.secretKey;
                                        if (!string.IsNullOrEmpty(tempstring))
                                        {
                                            secretKey_str = tempstring;
                                        }
                                    }
                                    if (reportText.Contains("deviceSecret"))
                                    {
                                        tempstring = item.deviceSecret;
                                        // auth_ready is set as soon as a deviceSecret key is seen.
                                        // check_secret runs before the file lookup, so secret_ok
                                        // reflects the secret received from the device, not a
                                        // value later loaded from the file.
                                        auth_ready = true;
                                        if (tempstring.Length > 0)
                                        {
                                            deviceSecret_str = tempstring;
                                        }
                                        bool secret_ok = check_secret(deviceSecret_str);
                                        string str_securest="";
                                        // A saved secret for this device takes precedence over the
                                        // one just received. If the saved value matches, the file
                                        // is deleted. If it differs, it is adopted and written
                                        // back to the device with setDeviceSecretUSB. A null path
                                        // from DeviceSecretFilePath skips the file step.
                                        string secretPath = DeviceSecretFilePath(deviceId_str);
                                        if (secretPath != null && File.Exists(secretPath))
                                        {
                                            str_securest = File.ReadAllText(secretPath);
                                        }
                                        if (str_securest.Length > 0)
                                        {
                                            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "strsec_device..\n");
                                            if (str_securest == deviceSecret_str)
                                            {
                                                File.Delete(secretPath);
                                            }
                                            else
                                            {
                                                deviceSecret_str = str_securest;
                                                setDeviceSecretUSB(str_securest);
                                            }
                                        }
                                        File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", deviceSecret_str.Length + ":deviceSecret……\n");
                                        // Brands other than V8 activate directly when the secret
                                        // is 32 characters and passed check_secret. Otherwise they
                                        // register first and activate only on the result "20000";
                                        // any other result reports "0" to the device.
                                        if (info_brand_str != "V8")
                                        {
                                            if (deviceSecret_str.Length == 32 & secret_ok==true)
                                            {

                                                File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "start deviceSecret……\n");
                                                thisLotactivate();
                                            }
                                            else
                                            {
                                                string result3 = thisLotRegister();
                                                Console.WriteLine("Start register1112223...\n");

                                                if (result3 == "20000")
                                                {
                                                    thisLotactivate();
                                                }
                                                else
                                                {
                                                    setActivateUSB("0");

                                                    Console.WriteLine("Auth failed...\n");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // For V8, the mouse is registered by MAC when
                                            // deviceId_str is non-empty, then logs in with the MAC
                                            // and secret. Only a login result of "0" reports "1"
                                            // to the device and sets auth_res, and an empty secret
                                            // reports "0" without a login.
                                            File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "V8AUTH……\n");
                                            if (deviceId_str.Length > 0)
                                            {
                                                LotRegister(info_mac_str);
                                            }
                                            if (deviceSecret_str.Length > 0)
                                            {
                                                Console.WriteLine(deviceSecret_str.Length);
                                                string result2 = LotLogin(info_mac_str, deviceSecret_str);
                                                if (result2 == "0")
                                                {
                                                    setActivateUSB("1");
                                                    auth_res = true;
                                                }
                                                else
                                                {
                                                    setActivateUSB("0");
                                                }
                                            }
                                            else
                                            {
                                                setActivateUSB("0");
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {

                                // When the text is not valid JSON but still names deviceSecret,
                                // the saved secret file is handled the same way and the device is
                                // always registered first, with no 32-character shortcut.
                                // deviceSecret_str keeps its earlier value here because nothing
                                // was parsed.
                                File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "pasererror....\n");
                                if (reportText.Contains("deviceSecret"))
                                {
                                    string str_securest="";
                                    string secretPath = DeviceSecretFilePath(deviceId_str);
                                    if (secretPath != null && File.Exists(secretPath))
                                    {
                                        str_securest = File.ReadAllText(secretPath);
                                    }
                                    if (str_securest.Length > 0)
                                    {
                                        File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "strsec_device..\n");
                                        if (str_securest == deviceSecret_str)
                                        {
                                            File.Delete(secretPath);
                                        }
                                        else
                                        {
                                            deviceSecret_str = str_securest;
                                            setDeviceSecretUSB(str_securest);
                                        }
                                    }
                                        
                                    File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", deviceSecret_str.Length + ":deviceSecret……\n");
                                    string result2 = thisLotRegister();
                                    Console.WriteLine("Start register1112223...\n");
                                    if (result2 == "20000")
                                    {
                                        thisLotactivate();
                                    }
                                    else
                                    {

                                        setActivateUSB("0");

                                        Console.WriteLine("Auth failed...\n");
                                    }
                                }
                            }
                            // After a report with a closing brace, any held partial report is
                            // dropped whether parsing succeeded or not.
                            tempStroing = "";
                        }
                        else
                        {
                            tempStroing = reportText;
                        }
                    }
                }
                if (hexString.Contains("05FFF1FEC02210"))
                {
                    File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "mac123213...\n");
                    // Same info report as in TransfersThread, read from the 200-character hex
                    // string: MAC from hex characters 34 to 45, brand from bytes 9 and 10, or from
                    // 9 to 12 when byte 11 is nonzero.
                    string mac_hex = hexString.Substring(34, 12);
                    if (rbuf[11] == 0x00)
                    {
                        info_brand_str = Encoding.Default.GetString(rbuf, 9, 2);
                        info_brand_str = info_brand_str.Replace("0","");
                    }
                    else
                    {
                        info_brand_str = Encoding.Default.GetString(rbuf, 9, 4);
                    }
                    File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", info_brand_str + "macaa12321312...\n");
                    info_mac_str = mac_hex;
                }
                if (hexString.Contains("05FFF1FEC09C06"))
                {
                    File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "temp_dpi123213...\n");
                    string dpi = hexString.Substring(14, 4);
                    // The version is printed as byte 8, then byte 7, and byte 12 is the battery;
                    // CPI codes 1 to 4 select 800, 1200, 1800 or 2400, and other codes leave
                    // info_cpi_str unchanged. Example: bytes 7 and 8 = 5 and 2 give "v2.5".
                    int FWversion = rbuf[7];
                    int FWversion1 = rbuf[8];
                    info_version_str = "v" + FWversion1.ToString() + "." + FWversion.ToString();
                    int CPI = rbuf[9];
                    int bat = rbuf[12];
                    info_bat_str = bat.ToString();
                    if (CPI == 0x01)
                    {
                        info_cpi_str = "800";
                    }
                    if (CPI == 0x02)
                    {
                        info_cpi_str = "1200";
                    }
                    if (CPI == 0x03)
                    {
                        info_cpi_str = "1800";
                    }
                    if (CPI == 0x04)
                    {
                        info_cpi_str = "2400";
                    }
                    File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", bat.ToString() + info_version_str + "temp_dpi" + CPI + "\n");
                }
                if (type_mouse == 2)
                {
                    // For type 2, this thread also produces button commands, overwriting the
                    // cmd_hexstring that TransfersThread sets from the other collection.
                    cmd_hexstring = hexString;
                    // Each known pattern, in either its long status form or its 05120A27005201
                    // form, maps to a fixed command. A replacement matches none of the later
                    // tests, so the first hit in this order decides.
                    if (cmd_hexstring.Contains("05FFF1FEC09F0101EF") || cmd_hexstring.Contains("05120A2700520131"))
                    {
                        cmd_hexstring = "0A67FF18BC3100040101C045028A0FA5";
                    }
                    if (cmd_hexstring.Contains("05FFF1FEC09F0102EF") || cmd_hexstring.Contains("05120A2700520132"))
                    {
                        cmd_hexstring = "0A67FF18BC3200040101C045028A0FA5";
                    }
                    if (cmd_hexstring.Contains("05FFF1FEC09F0109EF") || cmd_hexstring.Contains("05120A2700520121"))
                    {
                        cmd_hexstring = "0A67FF18BC2100040101C045028A0FA5";
                    }
                    if (cmd_hexstring.Contains("05FFF1FEC09F0110EF") || cmd_hexstring.Contains("05120A2700520122"))
                    {
                        cmd_hexstring = "0A67FF18BC2200040101C045028A0FA5";
                    }
                    if (cmd_hexstring.Contains("05FFF1FEC09F0103") || cmd_hexstring.Contains("05120A2700520142"))
                    {
                        cmd_hexstring = "0A67FF18BC4200040101C045028A0FA5";
                    }
                    if (cmd_hexstring.Contains("05FFF1FEC09F0111") || cmd_hexstring.Contains("05120A2700520125"))
                    {
                        cmd_hexstring = "0A67FF18BC2500040101C045028A0FA5";
                    }
                    if (cmd_hexstring.Contains("05FFF1FEC09F0112") || cmd_hexstring.Contains("05120A2700520126"))
                    {
                        cmd_hexstring = "0A67FF18BC2600040101C045028A0FA5";
                    }
                    if (cmd_hexstring.Contains("05FFF1FEC09F0106") || cmd_hexstring.Contains("05120A2700520143"))
                    {
                        cmd_hexstring = "0A67FF18BC4300040101C045028A0FA5";
                    }
                    if (cmd_hexstring.Contains("05FFF1FEC09F0113") || cmd_hexstring.Contains("05120A2700520127"))
                    {
                        cmd_hexstring = "0A67FF18BC2700040101C045028A0FA5";
                    }
                    if (cmd_hexstring.Contains("05FFF1FEC09F0114") || cmd_hexstring.Contains("05120A2700520128"))
                    {
                        cmd_hexstring = "0A67FF18BC2800040101C045028A0FA5";
                    }
                    if (cmd_hexstring.Contains("05120A2700"))
                    {
                        // Any other 05120A2700 report is moved onto the fixed prefix by dropping
                        // the first 14 hex characters (7 bytes) of the report.
                        cmd_hexstring = "0A67FF18BC" + cmd_hexstring.Substring(14, cmd_hexstring.Length - 14);
                    }
                    if (cmd_hexstring.Contains("0A67FF18BC"))
                    {
                        // When the prefix already starts the string, this rebuild changes nothing;
                        // if the prefix appears later, the first 10 characters are replaced by it
                        // and the rest is kept.
                        cmd_hexstring = "0A67FF18BC" + cmd_hexstring.Substring(10, (cmd_hexstring.Length - 10));
                        if (m_back_cmdget != null)
                        {
                            // The callback runs on its own thread through sendcmdth, so the read
                            // loop continues without waiting for it.
                            Thread th = new Thread(new ParameterizedThreadStart(sendcmdth));
                            th.Start(cmd_hexstring);
                        }
                        string cmd_code = cmd_hexstring.Substring(10, 2);
                        File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", cmd_code + "hexstring...\n");
                        // Unlike TransfersThread, the start and stop codes act here whether or not
                        // needmic is set. A stop code also clears data_deal, so the next audio
                        // batch can start a sender thread.
                        if (cmd_code == "27" || cmd_code == "21" || cmd_code == "25" || cmd_code == "31")
                        {
                            try
                            {
                                if (waveSource != null)
                                {
                                    waveSource.StartRecording();
                                }
                            }
                            catch
                            {
                                File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "error startrec...\n");
                                Console.WriteLine("StartRecording……");
                            }
                        }
                        if (cmd_code == "28" || cmd_code == "22" || cmd_code == "26" || cmd_code == "32")
                        {
                            data_deal = false;
                            try
                            {
                                if (waveSource != null)
                                {
                                    waveSource.StopRecording();
                                }
                            }
                            catch
                            {
                                File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "error stoprec...\n");
                                Console.WriteLine("StopRecording……");
                            }
                        }
                    }
                }
            }
            // Clearing the run flag and the info handle makes SendUSBDataInfo return false and
            // ReceiveUSBDataInfo return 0 from now on.
            bRunningInfo = false;
            myHidDeviceInfo = null;
        }

        /// <summary>
        /// Returns the full path of "&lt;deviceId&gt;.txt" inside UserAppDataPath, or null when the
        /// resolved path falls outside that folder or resolving throws. Example: "AB12" gives
        /// "&lt;folder&gt;\AB12.txt", while "..\x" resolves into the parent folder and returns
        /// null. A null deviceId concatenates as empty, which gives "&lt;folder&gt;\.txt".
        /// </summary>
        private static string DeviceSecretFilePath(string deviceId)
        {
            try
            {
                string baseDir = Path.GetFullPath(Application.UserAppDataPath);
                string fullPath = Path.GetFullPath(Path.Combine(baseDir, deviceId + ".txt"));
                // The trailing separator makes the prefix test exact, so a sibling folder whose
                // name only begins with the same text does not pass.
                string prefix = baseDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                return fullPath;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
