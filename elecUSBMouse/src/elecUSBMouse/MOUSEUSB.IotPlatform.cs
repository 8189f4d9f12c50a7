/*
 * Registers a device with an IoT cloud API and then authenticates it, using HMAC-SHA1 signatures
 * over request parameters. LotRegister signs a canonical GET query with the account secret and
 * sends it. On success it pushes the returned device secret to the USB device through
 * setDeviceSecretUSB and caches it in deviceSecret_str. LotLogin signs the device identifiers and
 * a millisecond timestamp with a device secret, such as the one LotRegister obtained, then POSTs
 * them as JSON. Both mask the secret or token in the response before writing it to the console and
 * appending it to logdebug.txt under Application.UserAppDataPath.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Security.Cryptography;
using System.IO;
using System.Web;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace elecUSBMouse
{
    public partial class MOUSEUSB
    {

        public string LotRegister(string devicename)
        {
            // Stays "-1" if the request or parsing throws before the Success field is read.
            string RetCode = "-1";

            DateTimeOffset offset = DateTimeOffset.UtcNow;
            string currentUnixTimeMilliseconds = offset.ToUnixTimeMilliseconds().ToString();


            DateTime nowTime = DateTime.UtcNow;
            string queryDateUTC = nowTime.ToString("yyyy-MM-ddTHH:mm:ssZ");
            string encodedTime = System.Net.WebUtility.UrlEncode(queryDateUTC);

            string SignatureNonce = GenerateCheckCodeNum(14);
            // Parameter values are percent-encoded once and the whole parameter list is encoded
            // again in the string to sign, so "%3A" becomes "%253A"; the other timestamp
            // characters (digits, '-', 'T', 'Z') need no encoding.
            string encodedTimeToSign =encodedTime.Replace("%3A", "%253A");
            Console.WriteLine(SignatureNonce);
            Console.WriteLine(encodedTimeToSign);
            Console.WriteLine("=============" + currentUnixTimeMilliseconds + "=================");

            // Parameters must appear in alphabetical order with '=' and '&' encoded as %3D and
            // %26, and Signature itself excluded; any change in order or spelling changes the
            // signature. The device name is inserted without encoding, so it must contain only
            // characters that need none.
            string kStringToSignHead = "GET&%2F&AccessKeyId%3DYOUR_ACCESS_KEY_ID%26Action%3DRegisterDevice%26DeviceName%3D";
            string kStringToSignDevice = devicename + "%26Format%3DJSON%26IotInstanceId%3DYOUR_IOT_INSTANCE_ID%26ProductKey%3DYOUR_PRODUCT_KEY%26RegionId%3Dcn-shenzhen%26" +
                                                "SignatureMethod%3DHMAC-SHA1%26SignatureNonce%3D";
            string kStringToSignNonce = SignatureNonce + "%26SignatureVersion%3D1.0%26Timestamp%3D";
            string kStringToSignTime = encodedTimeToSign + "%26Version%3D2018-01-20";
            string kStringToSign = kStringToSignHead+ kStringToSignDevice+ kStringToSignNonce+ kStringToSignTime;
            Console.WriteLine(kStringToSign);




            // The signing key is the secret followed by '&'.
            string Base64Sign = ToHMACSHA1_base64(kStringToSign, "YOUR_ACCESS_KEY_SECRET&");
            
            Console.WriteLine(Base64Sign);
            // The signature is URL-encoded because base64 output can contain '+', '/' and '='.
            string Signature = UrlEncode(Base64Sign);

            // The sent query repeats the signed parameters plus Signature; here the timestamp goes
            // in unencoded.
            string queryHead = "AccessKeyId=YOUR_ACCESS_KEY_ID&Action=RegisterDevice&DeviceName=";
            string queryDevice = devicename + "&Format=JSON&IotInstanceId=YOUR_IOT_INSTANCE_ID&ProductKey=YOUR_PRODUCT_KEY&RegionId=cn-shenzhen&Signature=";
            string querySignature = Signature + "&SignatureMethod=HMAC-SHA1&SignatureNonce=";
            string queryNonce = SignatureNonce + "&SignatureVersion=1.0&Timestamp=";
            string queryTime = queryDateUTC + "&Version=2018-01-20";
            string queryString = queryHead + queryDevice + querySignature + queryNonce + queryTime;

            string Url = (Environment.GetEnvironmentVariable("IOT_API_URL") ?? "https://iot.cn-shenzhen.aliyuncs.com") + "?" + queryString;



            Console.WriteLine(Url);
            // This sets a process-wide default, so it also applies to later requests made
            // elsewhere.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Encoding encode = System.Text.Encoding.UTF8;

            HttpWebRequest request = System.Net.WebRequest.Create(Url) as HttpWebRequest;
            request.Method = "GET";
            
            try
            {
                using (StreamReader sr = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream(), encode))
                {
                    string result = sr.ReadToEnd();
                    Console.WriteLine("Fun2 Ret=" + sr.ReadToEnd());
                    // 反序列化返回结果

                    Newtonsoft.Json.Linq.JObject json = (Newtonsoft.Json.Linq.JObject)JsonConvert.DeserializeObject(result);
                    // For example, "DeviceSecret" : "abc" is logged as "DeviceSecret":"***".
                    string logResult = Regex.Replace(result, "\"DeviceSecret\"\\s*:\\s*\"[^\"]*\"", "\"DeviceSecret\":\"***\"");
                    Console.WriteLine(logResult);
                    File.AppendAllText(Application.UserAppDataPath + @"\" + "logdebug.txt", logResult + "LotRegister ....\n");
                    // A JSON boolean converts to "True" or "False"; if Success is missing, the
                    // NullReferenceException is caught and "-1" is returned.
                    RetCode = json["Success"].ToString();
                    Console.WriteLine(RetCode);

                    // Any value other than "False" takes the success path.
                    if (RetCode != "False")
                    {
                        Console.WriteLine("ret_code123123");

                        // If Data or DeviceSecret is absent, the exception is caught after RetCode
                        // already holds the success value, so no secret is stored.
                        string issuedSecret = json["Data"]["DeviceSecret"].ToString();

                        // The secret is written to the USB device twice, 100 ms apart, and only
                        // then cached.
                        setDeviceSecretUSB(issuedSecret);
                        Thread.Sleep(100);
                        setDeviceSecretUSB(issuedSecret);
                        deviceSecret_str = issuedSecret;
                    }
                    else
                    {
                        Console.WriteLine("ret_code456456");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Fun2 Exception=" + ex.Message);
            }

            return RetCode;
        }

        /// <summary>
        /// Returns the response's "code" field as a string, "0" meaning success, or "-1" if reading
        /// the response fails.
        /// </summary>
        public string LotLogin(string devicename, string device_secret)
        {
            string RetCode = "-1";

            DateTimeOffset offset2 = DateTimeOffset.UtcNow;

            string currentUnixTimeMilliseconds = offset2.ToUnixTimeMilliseconds().ToString();

            Console.WriteLine("=============" + currentUnixTimeMilliseconds + "=================");


            // Key names and values are joined with no separators, in alphabetical key order, and
            // clientId equals the device name. For device "d1" and timestamp 123, the string is
            // "clientIdd1deviceNamed1productKey…timestamp123".
            string kStringToSign = string.Format("clientId{0}deviceName{1}productKeyYOUR_PRODUCT_KEYtimestamp{2}", devicename, devicename, currentUnixTimeMilliseconds);
            Console.WriteLine(kStringToSign);

            string Sign = ToHMACSHA1_lower(kStringToSign, device_secret);
            string Url = Environment.GetEnvironmentVariable("IOT_AUTH_URL") ?? "https://YOUR_IOT_INSTANCE_ID.http.iothub.aliyuncs.com/auth";
            // The JSON is concatenated by hand, so devicename must not contain quotes or
            // backslashes. The timestamp sent must be the same one that was signed.
            string jsonStr = "{\"version\":\"default\",\"clientId\":\"" + devicename + "\",\"signmethod\":\"hmacsha1\",\"sign\":\"" + Sign +
                             "\",\"productKey\":\"YOUR_PRODUCT_KEY\",\"deviceName\":\"" + devicename + "\",\"timestamp\":\"" + currentUnixTimeMilliseconds + "\"}";

            Console.WriteLine(jsonStr);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Encoding encode = System.Text.Encoding.UTF8;

            HttpWebRequest request = System.Net.WebRequest.Create(Url) as HttpWebRequest;
            request.Method = "POST";
            request.ContentType = "application/json";
            // The body is written outside the try, so failures opening the request stream reach
            // the caller instead of returning "-1".
            byte[] buffer = encode.GetBytes(jsonStr);
            using (Stream reqStream = request.GetRequestStream())
            {
                reqStream.Write(buffer, 0, buffer.Length);
            }
            try
            {
                using (StreamReader sr = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream(), encode))
                {
                    string result = sr.ReadToEnd();
                    Console.WriteLine("Fun2 Ret=" + sr.ReadToEnd());
                    // 反序列化返回结果

                    Newtonsoft.Json.Linq.JObject json = (Newtonsoft.Json.Linq.JObject)JsonConvert.DeserializeObject(result);
                    string logResult = Regex.Replace(result, "\"token\"\\s*:\\s*\"[^\"]*\"", "\"token\":\"***\"");
                    Console.WriteLine(logResult);
                    File.AppendAllText(Application.UserAppDataPath + @"\" + "logdebug.txt", logResult + "LotLogin ....\n");
                    // A missing "code" field throws inside the try, which leaves "-1" as the
                    // result.
                    RetCode = json["code"].ToString();

                    // The token is not kept; it only appears masked in the log.
                    if (RetCode == "0")
                    {
                        Console.WriteLine("token received");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Fun2 Exception=" + ex.Message);
            }

            return RetCode;
        }

    }

}
