using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace elecUSBMouse
{
    public partial class MOUSEUSB
    {
        /// <summary>The rs platform's address (setting RS_API_URL).</summary>
        public static string rs_api_url = Environment.GetEnvironmentVariable("RS_API_URL") ?? "";

        public static string ToHMACSHA1_lower(string encryptText, string encryptKey)
        {
            HMACSHA1 hMACSHA = new HMACSHA1();
            hMACSHA.Key = Encoding.UTF8.GetBytes(encryptKey);
            byte[] bytes = Encoding.UTF8.GetBytes(encryptText);
            byte[] inArray = hMACSHA.ComputeHash(bytes);
            return BitConverter.ToString(inArray).Replace("-", "").ToLower();
        }

        /// <summary>
        /// Sends a set_config or query command to the mouse: STB_SendDataToDevice wraps it as
        /// -$${...}$$- in 0x05 reports.
        /// </summary>
        static void sendMouseCommand(string json)
        {
            byte[] data = Encoding.UTF8.GetBytes(json);
            new MOUSEUSB().STB_SendDataToDevice(data, (uint)data.Length);
        }

        public void setDeviceSecretUSB(string secret)
        {
            sendMouseCommand("{\"cmd\":\"set_config\",\"set_deviceSecret\":\"" + secret + "\"}");
        }

        /// <summary>The secret the rs platform issued, decrypted: the mouse keeps it as its deviceSecret.</summary>
        public void setrsDeviceSecretUSB(string secret)
        {
            deviceSecret_str = secret;
            setDeviceSecretUSB(secret);
        }

        public void setActivateUSB(string state)
        {
            sendMouseCommand("{\"cmd\":\"set_config\",\"set_activated_dtate\":\"" + state + "\"}");
        }

        /// <summary>Asks the mouse for its info; the replies reach TransfersThreadInfo.</summary>
        public static void getDeviceInfoUSB_data()
        {
            foreach (string cmd in new[] { "get_battery_power", "get_brand", "get_CPI", "get_CPI_list", "get_MAC", "get_version" })
            {
                sendMouseCommand("{\"cmd\":\"" + cmd + "\"}");
                Thread.Sleep(30);
            }
            needfreash = -1;
        }

        /// <summary>
        /// POSTs the fields (name, value, ..., in name order) to the rs platform with their sign:
        /// the HMAC-SHA1 of every name and value in that order, keyed by secret. Answers the reply,
        /// or an empty object when the platform is not set or cannot be reached.
        /// </summary>
        public static JObject rsPost(string path, string secret, params string[] fields)
        {
            JObject body = new JObject();
            string kStringToSign = "";
            for (int i = 0; i < fields.Length; i += 2)
            {
                body[fields[i]] = fields[i + 1];
                kStringToSign += fields[i] + fields[i + 1];
            }
            body["sign"] = ToHMACSHA1_lower(kStringToSign, secret);
            byte[] buffer = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            try
            {
                HttpWebRequest request = WebRequest.Create(rs_api_url + path) as HttpWebRequest;
                request.Method = "POST";
                request.ContentType = "application/json";
                using (Stream reqStream = request.GetRequestStream())
                {
                    reqStream.Write(buffer, 0, buffer.Length);
                }
                using (StreamReader sr = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream(), Encoding.UTF8))
                {
                    return JObject.Parse(sr.ReadToEnd());
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("rsPost Exception=" + ex.Message);
                return new JObject();
            }
        }

        public static string timestamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        }

        /// <summary>Registers the mouse with the rs platform, which issues it a new secret. Answers the code.</summary>
        public string thisLotRegister()
        {
            JObject json = rsPost("/register", rs_secret_str, "mac", info_mac_str, "nonce", rs_nonce_str, "pid", rs_pid_str, "timestamp", timestamp());
            string code = (string)json["code"] ?? "-1";
            if (code == "20000")
                DecryptionCBC((string)json["deviceSecret"], rs_secret_str, rs_nonce_str);
            return code;
        }

        /// <summary>Activates the mouse's deviceSecret with the rs platform and tells the mouse the result.</summary>
        public void thisLotactivate()
        {
            JObject json = rsPost("/activate", rs_secret_str, "deviceSecret", deviceSecret_str, "mac", info_mac_str, "pid", rs_pid_str, "timestamp", timestamp());
            if ((string)json["code"] == "20000")
            {
                EncryptionCBC((string)json["password"], rs_secret_str, rs_nonce_str);
                rs_token_str = (string)json["token"];
                auth_res = true;
                setActivateUSB("1");
            }
            else
            {
                setActivateUSB("0");
            }
        }

        public async Task<object> setUSBCMDCallback(dynamic input)
        {
            m_back_cmdget = input.callback;
            return "success";
        }

        public async Task<object> setUSBDATACallback(dynamic input)
        {
            m_back_dataget = input.callback;
            return "success";
        }

        /// <summary>Each info field goes to the callback as its own one-key JSON object; the next timer tick refreshes them.</summary>
        public async Task<object> getDeviceInfoUSB(dynamic input)
        {
            m_back_getInfo = input.callback;
            m_back_getInfo("{\"battery_power\":\"" + info_bat_str + "\"}");
            m_back_getInfo("{\"brand\":\"" + info_brand_str + "\"}");
            m_back_getInfo("{\"CPI\":\"" + info_cpi_str + "\"}");
            m_back_getInfo("{\"CPI_list\":\"" + info_cpilist_str + "\"}");
            m_back_getInfo("{\"MAC\":\"" + info_mac_str + "\"}");
            m_back_getInfo("{\"SN\":\"" + info_sn_str + "\"}");
            m_back_getInfo("{\"HS_TOKEN\":\"" + hs_token_str + "\"}");
            m_back_getInfo("{\"HS_URLPARAM\":\"" + hs_urlparam_str + "\"}");
            m_back_getInfo("{\"version\":\"" + info_version_str + "\"}");
            needfreash = 1;
            return "success";
        }
    }
}
