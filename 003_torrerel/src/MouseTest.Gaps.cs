// The members the first commit calls but does not hold (GAPS.md, 003); the rs platform and
// RegisterDevice calls as PLAN section 4 gives them.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using elecUSBMouse;
using Newtonsoft.Json.Linq;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;

namespace torrerel
{
    public partial class MouseTest
    {
        // Sign-in SDK events: token, url param and token request are STB_WIN_VC's own codes.
        private const uint STB_EVET_BLE_TOKEN_ID_TOKEN = 0xff020000, STB_EVET_BLE_TOKEN_ID_URL = 0xff020002, STB_EVET_BLE_TOKEN_ID_URL_PARAM = 0xff020003,
            STB_EVET_RS_REQUEST_TOKEN = 0xff010004, STB_DYNREG_ID_CHOOSE_ALL = 0xff030000, STB_DYNREG_ID_MOUSE = 0xff030001, STB_DYNREG_ID_KEYBOARD = 0xff030002,
            STB_DYNREG_AT_CID_CRCERR = 0xff040000, STB_DYNREG_AT_UPGRADE_SUCCESS = 0xff040001, STB_DYNREG_AT_UPGRADE_RECOVER = 0xff040002,
            STB_DYNREG_AT_UPGRADE_FAIL = 0xff040003, STB_DYNREG_AT_INFO_BATTERY = 0xff040004, STB_DYNREG_AT_INFO_MAC = 0xff040005,
            STB_DYNREG_AT_INFO_BRAND = 0xff040006, STB_DYNREG_AT_INFO_CPI = 0xff040007, STB_DYNREG_AT_INFO_CPILIST = 0xff040008,
            STB_DYNREG_AT_INFO_VERSION = 0xff040009, STB_DYNREG_AT_ENTER_DISPATCHER = 0xff04000a, STB_EVET_BOOT_RECEIVEDATA = 0xff050000,
            STB_EVET_BOOT_FINISHED = 0xff050001, STB_EVET_BOOT_CRCERR = 0xff050002;

        /// <summary>The NMMouse write characteristic's index (the control characteristic).</summary>
        static int my_slect_ch_id4 = -1;

        private void StopBleDeviceWatcher()
        {
            var watcher = deviceWatcher;
            deviceWatcher = null;
            watcher?.Stop();
        }

        public bool check_secret(string secretkey)
        {
            if (secretkey.Any(c => c > 300 || c < 48)) return false;
            deviceSecret_str = secretkey;
            return true;
        }

        static string ToHMACSHA1_lower(string encryptText, string encryptKey) => MOUSEUSB.ToHMACSHA1_lower(encryptText, encryptKey);

        private void Write_data_ble_hxw(byte[] data) => Write_data_ble_pelbevex(data);
        private void Write_data_ble_hxw_txt(string txt) => Write_data_ble_pelbevex_txt(txt);

        private void savestatus() => File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", "savestatus " + id_mouse + "\n");
        private void pair_service_output() => File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", "pair_service " + name_mouse + " " + id_mouse + "\n");

        static string timestamp() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();

        /// <summary>Registers the mouse with the rs platform, which issues it a new secret (handed to the mouse). Answers the code.</summary>
        public string thisLotRegister()
        {
            JObject json = MOUSEUSB.rsPost("/register", rs_secret_str, "pid", rs_pid_str, "mac", info_mac_str, "nonce", rs_nonce_str, "timestamp", timestamp());
            string code = (string)json["code"] ?? "-1";
            if (code == "20000")
                DecryptionCBC((string)json["deviceSecret"], rs_secret_str, rs_nonce_str);
            return code;
        }

        /// <summary>Activates the mouse's deviceSecret with the rs platform and tells the mouse the result.</summary>
        public void thisLotactivate()
        {
            JObject json = MOUSEUSB.rsPost("/activate", rs_secret_str, "pid", rs_pid_str, "mac", info_mac_str, "deviceSecret", deviceSecret_str, "timestamp", timestamp());
            bool ok = (string)json["code"] == "20000";
            if (ok)
            {
                EncryptionCBC((string)json["password"], rs_secret_str, rs_nonce_str);
                rs_token_str = (string)json["token"];
                auth_result = true;
            }
            Write_data_ble("-$${\"cmd\":\"set_config\",\"set_activated_dtate\":\"" + (ok ? "1" : "0") + "\"}$$-");
        }

        /// <summary>Signs in with the kept password and refreshes the token.</summary>
        public void thisLotLogin_rs()
        {
            JObject json = MOUSEUSB.rsPost("/login", rs_secret_str, "pid", rs_pid_str, "mac", info_mac_str, "password", rs_password_str, "timestamp", timestamp());
            if ((string)json["code"] == "20000")
                rs_token_str = (string)json["token"];
        }

        /// <summary>
        /// RegisterDevice (GET signed over "GET&amp;%2F&amp;" + the encoded sorted query, as 002's). On Success the
        /// DeviceSecret is kept and handed to the mouse (the NMMouse, whose V8 path alone calls this). Answers Success as text, or "-1".
        /// </summary>
        public string LotRegister(string devicename)
        {
            string query = "AccessKeyId=YOUR_ACCESS_KEY_ID&Action=RegisterDevice&DeviceName=" + devicename + "&Format=JSON&IotInstanceId=YOUR_IOT_INSTANCE_ID" +
                "&ProductKey=YOUR_PRODUCT_KEY&RegionId=cn-shenzhen&SignatureMethod=HMAC-SHA1&SignatureNonce=" + new Random().Next() + "&SignatureVersion=1.0" +
                "&Timestamp=" + WebUtility.UrlEncode(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")) + "&Version=2018-01-20";
            string signature = MOUSEUSB.UrlEncode(MOUSEUSB.ToHMACSHA1_base64("GET&%2F&" + Uri.EscapeDataString(query), "YOUR_ACCESS_KEY_SECRET&"));
            try
            {
                JObject json = JObject.Parse(new WebClient().DownloadString((Environment.GetEnvironmentVariable("IOT_API_URL") ?? "https://iot.cn-shenzhen.aliyuncs.com") + "?" + query + "&Signature=" + signature));
                if ((bool)json["Success"])
                {
                    deviceSecret_str = (string)json["Data"]["DeviceSecret"];
                    Write_data_ble_hxw(System.Text.Encoding.UTF8.GetBytes("-$${\"cmd\":\"set_config\",\"set_deviceSecret\":\"" + deviceSecret_str + "\"}$$-"));
                }
                return json["Success"].ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine("LotRegister Exception=" + ex.Message);
                return "-1";
            }
        }
    }
}
