using System;
using System.IO;
using System.Linq;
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
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(encryptKey)))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(encryptText))).Replace("-", "").ToLower();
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
        /// POSTs the fields (name, value, ...) to the rs platform with their sign: the HMAC-SHA1 of
        /// every name and value in name order, keyed by secret. Answers the reply, or an empty
        /// object when the platform cannot be reached.
        /// </summary>
        public static JObject rsPost(string path, string secret, params string[] fields)
        {
            var body = new JObject();
            for (int i = 0; i < fields.Length; i += 2)
                body[fields[i]] = fields[i + 1];
            body["sign"] = ToHMACSHA1_lower(string.Concat(body.Properties().OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => p.Name + p.Value)), secret);
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(rs_api_url + path);
                request.Method = "POST";
                request.ContentType = "application/json";
                byte[] buffer = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                using (Stream reqStream = request.GetRequestStream())
                    reqStream.Write(buffer, 0, buffer.Length);
                using (var sr = new StreamReader(request.GetResponse().GetResponseStream(), Encoding.UTF8))
                    return JObject.Parse(sr.ReadToEnd());
            }
            catch (Exception ex)
            {
                Console.WriteLine("rsPost Exception=" + ex.Message);
                return new JObject();
            }
        }

        static string timestamp() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();

        /// <summary>Registers the mouse with the rs platform, which issues it a new secret. Answers the code.</summary>
        public string thisLotRegister()
        {
            JObject json = rsPost("/register", rs_secret_str, "pid", rs_pid_str, "mac", info_mac_str, "nonce", rs_nonce_str, "timestamp", timestamp());
            string code = (string)json["code"] ?? "-1";
            if (code == "20000")
                DecryptionCBC((string)json["deviceSecret"], rs_secret_str, rs_nonce_str);
            return code;
        }

        /// <summary>Activates the mouse's deviceSecret with the rs platform and tells the mouse the result.</summary>
        public void thisLotactivate()
        {
            JObject json = rsPost("/activate", rs_secret_str, "pid", rs_pid_str, "mac", info_mac_str, "deviceSecret", deviceSecret_str, "timestamp", timestamp());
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
            foreach (var field in new[] { ("battery_power", info_bat_str), ("brand", info_brand_str), ("CPI", info_cpi_str), ("CPI_list", info_cpilist_str),
                ("MAC", info_mac_str), ("SN", info_sn_str), ("HS_TOKEN", hs_token_str), ("HS_URLPARAM", hs_urlparam_str), ("version", info_version_str) })
                m_back_getInfo("{\"" + field.Item1 + "\":\"" + field.Item2 + "\"}");
            needfreash = 1;
            return "success";
        }
    }
}
