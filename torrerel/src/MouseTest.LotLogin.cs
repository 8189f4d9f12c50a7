/*
 * Logs a device in to an IoT HTTP auth endpoint by building a signed JSON request from the device
 * name, its secret and the current time, posting it, and returning the reply's "code" field as a
 * string. The reply is written to the console and appended to a debug file in the user's app data
 * folder with its token removed, while "-1" comes back if sending, reading or parsing throws.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace torrerel
{
    public partial class MouseTest
    {

        public string LotLogin(string devicename, string device_secret)
        {
            // Stays "-1" if anything inside the try block throws, including a reply that is not a
            // JSON object or has no "code".
            string retcode = "-1";
            // Unix time in milliseconds; the same string is signed and sent, so both must use this
            // one value.
            String timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            Console.WriteLine("=============" + timestamp + "=================");
            // Names and values are joined with no separators, names in alphabetical order; device
            // "d1" gives "clientIdd1deviceNamed1" followed by the product key and timestamp pairs.
            string s = string.Format("clientId{0}deviceName{1}productKeyYOUR_PRODUCT_KEYtimestamp{2}", devicename, devicename, timestamp);
            Console.WriteLine(s);
            string hsum = elecUSBMouse.MOUSEUSB.ToHMACSHA1_lower(s, device_secret);

            // The IOT_AUTH_URL environment variable, when set, replaces the default endpoint.
            string postUrl = Environment.GetEnvironmentVariable("IOT_AUTH_URL") ?? "https://YOUR_INSTANCE_ID.http.iothub.aliyuncs.com/auth";
            string param = "{\"version\":\"default\",\"clientId\":\"" + devicename + "\",\"signmethod\":\"hmacsha1\",\"sign\":\"" + hsum + "\",\"productKey\":\"YOUR_PRODUCT_KEY\",\"deviceName\":\"" + devicename +
             "\",\"timestamp\":\"" + timestamp + "\"}";
            Console.WriteLine(param);

      
            // This setting is process-wide and holds for every later request made through
            // ServicePointManager.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Encoding encoding = Encoding.UTF8;
            HttpWebRequest request = WebRequest.Create(postUrl) as HttpWebRequest;
            request.Method = "POST";
            request.ContentType = "application/json";
            byte[] buffers = encoding.GetBytes(param);
            try
            {
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(buffers, 0, buffers.Length);
                }
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    string r = reader.ReadToEnd();

                    Console.WriteLine("Fun2 Ret=" + reader.ReadToEnd());
                    JObject reply_json = Newtonsoft.Json.JsonConvert.DeserializeObject(r) as JObject;
                    // A copy is made so the token is taken out of the logged text only, while reply_json
                    // keeps it.
                    JObject redacted = reply_json == null ? null : (JObject)reply_json.DeepClone();
                    (redacted?["info"] as JObject)?.Remove("token");
                    string logged = redacted == null ? r : redacted.ToString(Formatting.None);
                    Console.WriteLine(logged);
                 
                    File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", logged + "LotLogin ....\n");
                    // A JSON null or missing "code" makes this line throw, so the method returns
                    // "-1".
                    retcode = reply_json["code"].ToString();
                    // A code of "0" is treated as a successful login.
                    if (retcode == "0")
                    {
                        Console.WriteLine("token received");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Fun2 Exception=" + ex.Message);
            }
            return retcode;
        }
    }

}
