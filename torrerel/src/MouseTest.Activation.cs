// The device watcher's stop, the secret check, two empty steps of reading a VMouse's characteristics, the rs platform's
// register, activate and login calls, and the IoT platform's RegisterDevice.
using System;
using System.IO;
using System.Net;
using System.Text;
using elecUSBMouse;
using Newtonsoft.Json.Linq;

namespace torrerel
{
    public partial class MouseTest
    {
        private void StopBleDeviceWatcher()
        {
            if (deviceWatcher != null)
            {
                deviceWatcher.Added -= DeviceWatcher_Added;
                deviceWatcher.Updated -= DeviceWatcher_Updated;
                deviceWatcher.Removed -= DeviceWatcher_Removed;
                deviceWatcher.EnumerationCompleted -= DeviceWatcher_EnumerationCompleted;
                deviceWatcher.Stopped -= DeviceWatcher_Stopped;
                deviceWatcher.Stop();
                deviceWatcher = null;
            }
        }

        public bool check_secret(string secretkey)
        {
            char[] arrChar = secretkey.ToCharArray();

            for (int i = 0; i < secretkey.Length; i++)
            {
                int char_code = arrChar[i];
                if (char_code > 300 || char_code < 48)
                {
                    return false;
                }
            }
            deviceSecret_str = new string(arrChar);
            return true;
        }

        /// <summary>
        /// Called once a VMouse's characteristics are read; it does nothing.
        /// </summary>
        private void savestatus()
        {
        }

        /// <summary>
        /// Called once a VMouse's data characteristic is chosen; it does nothing.
        /// </summary>
        private void pair_service_output()
        {
        }

        /// <summary>Registers the mouse with the rs platform, which issues it a new secret (handed to the mouse). Answers the code.</summary>
        public string thisLotRegister()
        {
            JObject json = MOUSEUSB.rsPost("/register", rs_secret_str, "mac", info_mac_str, "nonce", rs_nonce_str, "pid", rs_pid_str, "timestamp", MOUSEUSB.timestamp());
            string code = (string)json["code"] ?? "-1";
            if (code == "20000")
            {
                DecryptionCBC((string)json["deviceSecret"], rs_secret_str, rs_nonce_str);
            }
            return code;
        }

        /// <summary>Activates the mouse's deviceSecret with the rs platform and tells the mouse the result.</summary>
        public void thisLotactivate()
        {
            JObject json = MOUSEUSB.rsPost("/activate", rs_secret_str, "deviceSecret", deviceSecret_str, "mac", info_mac_str, "pid", rs_pid_str, "timestamp", MOUSEUSB.timestamp());
            if ((string)json["code"] == "20000")
            {
                EncryptionCBC((string)json["password"], rs_secret_str, rs_nonce_str);
                rs_token_str = (string)json["token"];
                auth_result = true;
                Write_data_ble("-$${\"cmd\":\"set_config\",\"set_activated_dtate\":\"1\"}$$-");
            }
            else
            {
                Write_data_ble("-$${\"cmd\":\"set_config\",\"set_activated_dtate\":\"0\"}$$-");
            }
        }

        /// <summary>Signs in with the kept password and refreshes the token.</summary>
        public void thisLotLogin_rs()
        {
            JObject json = MOUSEUSB.rsPost("/login", rs_secret_str, "mac", info_mac_str, "password", rs_password_str, "pid", rs_pid_str, "timestamp", MOUSEUSB.timestamp());
            if ((string)json["code"] == "20000")
            {
                rs_token_str = (string)json["token"];
            }
        }

        /// <summary>
        /// Registers devicename with the IoT platform through a signed GET, as elecUSBMouse's LotRegister does. On success the
        /// returned DeviceSecret is kept in deviceSecret_str and written to the mouse. Returns the Success field as
        /// text ("True" or "False"), or "-1" if the request or parsing throws.
        /// </summary>
        public string LotRegister(string devicename)
        {
            string RetCode = "-1";
            string queryDateUTC = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            string encodedTime = WebUtility.UrlEncode(queryDateUTC);
            string SignatureNonce = new Random().Next().ToString();
            // The string to sign is "GET&%2F&" followed by the query, in alphabetical order, encoded once more.
            string query = "AccessKeyId=YOUR_ACCESS_KEY_ID&Action=RegisterDevice&DeviceName=" + devicename +
                "&Format=JSON&IotInstanceId=YOUR_IOT_INSTANCE_ID&ProductKey=YOUR_PRODUCT_KEY&RegionId=cn-shenzhen" +
                "&SignatureMethod=HMAC-SHA1&SignatureNonce=" + SignatureNonce + "&SignatureVersion=1.0&Timestamp=" + encodedTime + "&Version=2018-01-20";
            string Signature = MOUSEUSB.UrlEncode(MOUSEUSB.ToHMACSHA1_base64("GET&%2F&" + Uri.EscapeDataString(query), "YOUR_ACCESS_KEY_SECRET&"));
            string Url = (Environment.GetEnvironmentVariable("IOT_API_URL") ?? "https://iot.cn-shenzhen.aliyuncs.com") + "?" + query + "&Signature=" + Signature;

            HttpWebRequest request = WebRequest.Create(Url) as HttpWebRequest;
            request.Method = "GET";
            try
            {
                using (StreamReader sr = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream(), Encoding.UTF8))
                {
                    JObject json = JObject.Parse(sr.ReadToEnd());
                    RetCode = json["Success"].ToString();
                    if (RetCode != "False")
                    {
                        deviceSecret_str = json["Data"]["DeviceSecret"].ToString();
                        Write_data_ble("-$${\"cmd\":\"set_config\",\"set_deviceSecret\":\"" + deviceSecret_str + "\"}$$-");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("LotRegister Exception=" + ex.Message);
            }
            return RetCode;
        }
    }
}
