/*
 * Exposes host-callable methods that each take a dynamic input, store its callback delegate in a
 * field and report results through it, often after fixed blocking sleeps. getDeviceInfo sends
 * device properties as a series of single-key JSON objects, filling in defaults for empty or short
 * values. lotDeviceConnect starts, once, a 3-second timer whose static handler compares
 * ble_connect with the previous tick and signals connect or disconnect through testconnectack and
 * the marker files blestart.txt and blestop.txt. The auth methods send framed "-$$...$$-" commands
 * to the device, and releaseLd2 tears the connection down. Two AES-CBC helpers store their results
 * in fields instead of returning them.
 */
using System;
using System.Timers;
using System.Text;
using System.Linq;
using System.Dynamic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;
using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace torrerel
{
	public partial class MouseTest
	{
        /// <summary>
        /// There is no await, so the whole body, including the 600 ms sleep, runs on the caller's
        /// thread before the task is returned; rs_token_str is passed to the callback as it stands.
        /// </summary>
        public async Task<dynamic> getDeviceToken(dynamic input)
        {
            m_back_getToken = (System.Func<object, Task<object>>)input.callback;
            System.Threading.Thread.Sleep(600);
            m_back_getToken(rs_token_str);
            return "success";
        }
        /// <summary>
        /// Each property goes to the callback as its own single-key JSON object rather than one
        /// combined object; when ble_connect is false, only one empty string is sent.
        /// </summary>
        public async Task<dynamic> getDeviceInfo(dynamic input)
        {
            System.Threading.Thread.Sleep(500);
            m_back_getInfo = (System.Func<object, Task<object>>)input.callback;
            if (!ble_connect)
            {
                m_back_getInfo("");
                return "";
            }
            string strJson = "";
            // VID and PID are fixed strings and are sent the same way whatever device is
            // connected.
            strJson="{\"VID\":\"0x6675\"}";
            m_back_getInfo(strJson);
            strJson = "{\"PID\":\"0x8601\"}";
            m_back_getInfo(strJson);
            // Defaults are written back into the fields, so later calls and anything else reading
            // them see the substituted value.
            if (info_brand_str.Length < 2)
            {
                info_brand_str = "Vmouse";
            }
            
            strJson = "{\"brand\":\"" + info_brand_str+ "\"}";
            m_back_getInfo(strJson);
            if (info_bat_str.Length == 0)
            {
                info_bat_str = "50";
            }
            strJson = "{\"battery_power\":\"" + info_bat_str + "\"}";
            m_back_getInfo(strJson);
            
            // An empty CPI becomes "1000", which contains "00" and so is kept. "1600" is kept as
            // it stands, while "1250" has no "00" and becomes "800".
            if (info_cpi_str.Length < 3)
            {
                info_cpi_str = "1000";
            }
            if (info_cpi_str.Contains("00") == false)
            {
                info_cpi_str = "800";
            }
            
            strJson = "{\"CPI\":\"" + info_cpi_str + "\"}";
            m_back_getInfo(strJson);
            // For NMMouse the list is overwritten with four fixed steps; for other types, whatever
            // info_cpilist_str already holds is sent.
            if(name_mouse_type== "NMMouse")
            {
                info_cpilist_str ="800,1200,1800,2400";
            }
            strJson = "{\"CPI_list\":\""+ info_cpilist_str + "\"}";
            
            m_back_getInfo(strJson);
            strJson =  "{\"MAC\":\""+info_mac_str+ "\"}";
            m_back_getInfo(strJson);
            strJson =  "{\"SN\":\""+info_sn_str+ "\"}";
            m_back_getInfo(strJson);
            strJson =  "{\"HS_TOKEN\":\""+hs_token_str+ "\"}";
            m_back_getInfo(strJson);
            strJson = "{\"HS_URLPARAM\":\"" + hs_urlparam_str + "\"}";
            m_back_getInfo(strJson);

            strJson = "{\"version\":\"" + info_version_str + "\"}";
            m_back_getInfo(strJson);
            System.IO.File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", "querying1234567788810...\n");
            // A value of -1 means the refresh thread has not been started; it is set to 1 before
            // the thread starts, so later calls do not start another get_info_thest thread.
            if (needfresh == -1)
            {
                needfresh = 1;
                System.Threading.Thread fresh = new System.Threading.Thread(get_info_thest);
                fresh.Start();
            }            
            return "sucess";
        }

        /// <summary>
        /// Only stores the callback and acknowledges at once, both through the callback and in the
        /// return value.
        /// </summary>
        public async Task<dynamic> setBLELOG(dynamic input)
        {
            m_back_usbblelog = (System.Func<object, Task<object>>)input.callback;
            m_back_usbblelog("success");
            return "success";
        }
        /// <summary>
        /// Runs on a timer thread every 3 s. A tick acts only if the previous one came at most 10
        /// whole seconds earlier (integer division, so a gap of 10999 ms passes and 11500 ms does
        /// not). The first tick, with timepos_pre at 0, therefore only records the time.
        /// </summary>
        private static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            Int64 timepos_now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (((timepos_now - timepos_pre) / 1000) <= 10)
            {
                if (timepos_pre != 0)
                {
                    int blestate = Getbluethstate();
                    // connected_ble_status is 2 after a tick that ends with ble_connect true and 3
                    // after one that ends with it false, so connect and disconnect are each
                    // signalled once per transition rather than on every tick.
                    if (ble_connect)
                    {
                        // A Getbluethstate of 1 while ble_connect is set is handled as a lost
                        // link: blestart.txt is removed, connected_fail is sent, the mouse config
                        // is saved and ble_connect is cleared.
                        if (blestate == 1)
                        {
                            if (System.IO.File.Exists(Application.UserAppDataPath + "\\blestart.txt"))
                            {
                                System.IO.File.Delete(Application.UserAppDataPath + "\\blestart.txt");
                                testconnectack("connected_fail");
                                saveMouseConfig();
                                ble_connect = false;
                            }
                        }
                        else if (connected_ble_status != 2)
                        {
                            System.IO.File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", DateTime.Now + "createblestart1..\n");

                            // Polls every 100 ms with no timeout until the marker file is free,
                            // then appends to it, creating it if it is absent.
                            while (IsFileInUse(Application.UserAppDataPath + "\\blestart.txt") == true)
                            {
                                System.Threading.Thread.Sleep(100);
                            }
                            System.IO.File.AppendAllText(Application.UserAppDataPath + "\\blestart.txt", "Device connected..\n");
                            testcount_fresh_true = 1;
                            testconnectack("connected_success");
                        }
                        // If the blestate == 1 path cleared ble_connect, this stores 3, so the
                        // next tick's else branch sends no second connected_fail, and a later
                        // reconnect sends connected_success again.
                        connected_ble_status = ble_connect ? 2 : 3;
                    }
                    else
                    {
                        // A disconnect is reported only when the previous tick recorded a
                        // connection (status 2), so repeated disconnected ticks do nothing.
                        if (connected_ble_status == 2)
                        {
                            if (System.IO.File.Exists(Application.UserAppDataPath + "\\blestart.txt"))
                            {
                                System.IO.File.Delete(Application.UserAppDataPath + "\\blestart.txt");
                            }
                            System.IO.File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", DateTime.Now + ":delete finsih disconnected12321..\n");
                            while (IsFileInUse(Application.UserAppDataPath + "\\blestop.txt") == true)
                            {
                                System.Threading.Thread.Sleep(100);
                            }
                            System.IO.File.AppendAllText(Application.UserAppDataPath + "\\blestop.txt", "Device dis connected..\n");
                            testconnectack("connected_fail");
                            saveMouseConfig();
                        }
                        connected_ble_status = 3;
                    }
                }
            }
            // Updated on every tick, including skipped ones, so the next gap is always measured
            // from this tick.
            timepos_pre = timepos_now;
        }
        /// <summary>
        /// Each call creates a new repeating timer; lotDeviceConnect calls it only once, guarded by
        /// start_watch_connect.
        /// </summary>
        private static void SetTimer()
        {
            // Create a timer with a three second interval.
            aTimer = new System.Timers.Timer(3000);
            // Hook up the Elapsed event for the timer. 
            aTimer.Elapsed += OnTimedEvent;

            aTimer.AutoReset = true;
            aTimer.Enabled = true;
        }
        /// <summary>
        /// Every call replaces the callback and sets release_ble, but initialization, the timer and
        /// the watcher start only on the first call. A stale blestart.txt is deleted first, so the
        /// first connected tick recreates it and reports connected_success.
        /// </summary>
        public async Task<dynamic> lotDeviceConnect(dynamic input)
        {
            System.IO.File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", DateTime.Now + ":lotDeviceConnect_hs..\n");
            m_back_connected = (System.Func<object, Task<object>>)input.callback;
            release_ble = true;
            if (start_watch_connect == false)
            {
                start_watch_connect = true;
                Init_sbc();
                SetTimer();
                System.Console.WriteLine("ble init12312\n");
                if (System.IO.File.Exists(Application.UserAppDataPath + "\\blestart.txt"))
                {
                    System.IO.File.Delete(Application.UserAppDataPath + "\\blestart.txt");
                }
                StartBleDeviceWatcher();
            }
            return "success";
        }

        /// <summary>
        /// Key and IV are the UTF-8 bytes of the strings, so they must come to a valid AES key size
        /// and to 16 bytes, or the setters throw. PKCS7 pads to the next 16-byte block: a 30-byte
        /// plaintext gives 32 bytes, or 44 Base64 characters. The result goes only to
        /// rs_password_str.
        /// </summary>
        public void EncryptionCBC(string encryString, string secretKey,string iv)
        {
            byte[] bytes;
            using (var aesAlg = Aes.Create())
            {
                aesAlg.Key = System.Text.Encoding.UTF8.GetBytes(secretKey);
                aesAlg.Mode = CipherMode.CBC;
                aesAlg.Padding = PaddingMode.PKCS7;

                aesAlg.IV = System.Text.Encoding.UTF8.GetBytes(iv);

                var encryptor = aesAlg.CreateEncryptor();
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    using (var swEncrypt = new StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(encryString);
                    }
                    // By this point the inner using has disposed the writer and CryptoStream,
                    // which writes the final padded block; reading the stream any earlier would
                    // leave that block out.
                    bytes = msEncrypt.ToArray();
                }
            }
            string encrypted_text = Convert.ToBase64String(bytes);
            rs_password_str = encrypted_text;


            System.Console.WriteLine("\n加密：" + encrypted_text.Length);
        }

        /// <summary>
        /// Invalid Base64, a wrong key or IV, or bad padding throws from the framework calls, and
        /// nothing here catches it; the plaintext is not returned.
        /// </summary>
        public void DecryptionCBC(string decryString, string secretKey, string iv)
        {
            string decrypted_text = string.Empty;
            using (System.Security.Cryptography.Aes aesAlg = System.Security.Cryptography.Aes.Create())
            {
                aesAlg.Key = Encoding.UTF8.GetBytes(secretKey);
                aesAlg.Mode = System.Security.Cryptography.CipherMode.CBC;
                aesAlg.Padding = System.Security.Cryptography.PaddingMode.PKCS7;

                aesAlg.IV = Encoding.UTF8.GetBytes(iv);

                var decryptor = aesAlg.CreateDecryptor();
                using (MemoryStream msdecrypt = new MemoryStream(Convert.FromBase64String(decryString)))
                using (var csDecrypt = new CryptoStream(msdecrypt, decryptor, System.Security.Cryptography.CryptoStreamMode.Read))
                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    decrypted_text = srDecrypt.ReadToEnd();
                
            }
            System.Console.WriteLine("\n解密：" + decrypted_text.Length);
            // Only a 30-character plaintext is kept and sent to the device as its deviceSecret; any other
            // length is dropped without a message.
            if (decrypted_text.Length == 30)
            {
                deviceSecret_str = decrypted_text;
                // The secret is sent inside the same "-$$ ... $$-" framing used for the other
                // device commands.
                Write_data_ble("-$${\"cmd\":\"set_config\",\"set_deviceSecret\":\"" + decrypted_text + "\"}$$-");
            }
        }
        /// <summary>
        /// When deviceSecret_str holds 32 characters, activation runs directly; otherwise six query
        /// commands are sent with short pauses. Either way, the result goes to m_back_getAuth,
        /// which lotBusinessAuth assigns, and auth_ready is cleared at the end.
        /// </summary>
        public void auth_data()
        {
            System.IO.File.AppendAllText(@Application.UserAppDataPath + "\\logbledebug.txt", "auth_data...\n");
            if (deviceSecret_str.Length == 32)
            {
                thisLotactivate();
            }
            else
            {
                System.IO.File.AppendAllText(@Application.UserAppDataPath + "\\logbledebug.txt", "ready" + "start auth1233....\n");

                System.Threading.Thread.Sleep(500);
                Write_data_ble_pelbevex_txt("-$${\"cmd\":\"get_SN\"}$$-");
                System.Threading.Thread.Sleep(30);
                Write_data_ble_pelbevex_txt("-$${\"cmd\":\"get_brand\"}$$-");
                System.Threading.Thread.Sleep(30);
                Write_data_ble_pelbevex_txt("-$${\"cmd\":\"get_productKey\"}$$-");
                System.Threading.Thread.Sleep(30);
                Write_data_ble_pelbevex_txt("-$${\"cmd\":\"get_MAC\"}$$-");
                System.Threading.Thread.Sleep(30);
                Write_data_ble_pelbevex_txt("-$${\"cmd\":\"get_secretKey\"}$$-");
                System.Threading.Thread.Sleep(30);
                Write_data_ble_pelbevex_txt("-$${\"cmd\":\"get_deviceSecret\"}$$-");
                System.Threading.Thread.Sleep(200);
            }
            // auth_result is read again before each 600 ms pause, so a result that arrives during
            // the first pause skips the second; the extra wait is at most 1200 ms.
            if (auth_result == false)
            {
                System.Threading.Thread.Sleep(600);
            }
            if (auth_result == false)
            {
                System.Threading.Thread.Sleep(600);
            }
            System.IO.File.AppendAllText(@Application.UserAppDataPath + "\\logbledebug.txt", auth_result.ToString() + "auth_result ...\n");
            if (auth_result == true)
            {

                m_back_getAuth("success");
            }
            else
            {
                m_back_getAuth("fail");
            }
            auth_ready = false;
        }

        /// <summary>
        /// Requests the MAC, runs stb_app_start_identify only when hs_token_str is empty, and after
        /// a 1 s sleep reports success whatever came of those steps.
        /// </summary>
        public async Task<dynamic> lotBusinessAuth(dynamic input)
        {
            System.Console.WriteLine("start auth1233123123");
            System.IO.File.AppendAllText(@Application.UserAppDataPath + "\\logbledebug.txt", "lotBusinessAuth...\n");
            m_back_getAuth = (System.Func<object, Task<object>>)input.callback;
            activeble_test = true;
            Write_data_ble_pelbevex_txt("-$${\"cmd\":\"get_MAC\"}$$-");
            System.Threading.Thread.Sleep(200);
            System.IO.File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", "stb_app_start_identify...\n");
            if (hs_token_str.Length < 1)
            {
                System.Console.WriteLine(stb_app_start_identify());
            }
            System.Threading.Thread.Sleep(1000);
            m_back_getAuth("success");
            return "sucess";
        }

        /// <summary>
        /// Only writes a line to the console.
        /// </summary>
        public void lotlocalAuth()
        {
            System.Console.WriteLine("start auth12331231236");
        }
        /// <summary>
        /// The callback receives success before any teardown begins. Notifications are unhooked
        /// before the characteristic and services are dropped, and the device is disposed only if
        /// services exist.
        /// </summary>
        public async Task<dynamic> releaseLd2(dynamic input)
        {
            release_ble = false;
            System.IO.File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", DateTime.Now + ":releaseLd2123..\n");
            m_back_release = (System.Func<object, Task<object>>)input.callback;
            m_back_release("success");
            UnhookNotify();
            if (ble_Service != null)
            {
                
                ble_Characteristic = null;
                int i;
                System.IO.File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", count_service_save + "ble_Services_save ...\n");
                for (i = 0; i < sum_deveice_count; i++)
                {
                    if (ble_Service[i] != null)
                    {
                        ble_Services_save[i].Dispose();
                    }
                }
                ble_Service = null;
                ble_Device.Dispose();
                ble_Device = null;
            }
            // Removing the marker here means the timer's blestate == 1 path, which needs this
            // file, will not send connected_fail again.
            if (System.IO.File.Exists(Application.UserAppDataPath + "\\blestart.txt"))
            {
                System.IO.File.Delete(Application.UserAppDataPath + "\\blestart.txt");
            }
            saveMouseConfig();
            StopBleDeviceWatcher();
            return "sucess";
        }
    }
}
