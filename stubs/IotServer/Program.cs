// Stands in for the three cloud servers the code calls, on http://127.0.0.1:<port>/:
// Aliyun IoT RegisterDevice (GET /?Action=RegisterDevice&...), the IoT hub's device auth (POST /auth)
// and the rs platform (POST /register, /activate, /login). Signs with the code's placeholder secrets;
// RS_PID, RS_SECRET, RS_NONCE override the rs values. Start: mono IotServer.exe <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

static class Program
{
    const string AccessKeySecret = "YOUR_ACCESS_KEY_SECRET";
    static readonly string RsPid = Environment.GetEnvironmentVariable("RS_PID");
    static readonly string RsSecret = Environment.GetEnvironmentVariable("RS_SECRET") ?? "YOUR_SECRET";
    static readonly string RsNonce = Environment.GetEnvironmentVariable("RS_NONCE") ?? "YOUR_NONCE";
    // rs_pid_str's placeholders: elecUSBMouse "YOUR_PRODUCT_ID", torrerel "YOUR_PID".
    static readonly string[] Pids = RsPid != null ? new[] { RsPid } : new[] { "YOUR_PRODUCT_ID", "YOUR_PID" };

    static readonly Dictionary<string, string> devices = new Dictionary<string, string>();            // RegisterDevice: DeviceName -> DeviceSecret
    static readonly Dictionary<string, string> rsSecrets = new Dictionary<string, string>();               // rs: mac -> secret issued
    static readonly Dictionary<string, string> rsPasswords = new Dictionary<string, string>(), rsTokens = new Dictionary<string, string>();

    static void Main(string[] args)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("IotServer listening on http://127.0.0.1:" + args[0] + "/");
        while (true)
        {
            var c = listener.GetContext();
            string path = c.Request.Url.AbsolutePath, answer;
            try { answer = JsonConvert.SerializeObject(Handle(c.Request, path)); }
            catch (Exception e) { answer = JsonConvert.SerializeObject(new { code = "50000", message = e.Message }); }
            Console.WriteLine(c.Request.HttpMethod + " " + path + " -> " + answer);
            byte[] b = U(answer);
            c.Response.ContentType = "application/json";
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }
    }

    static object Handle(HttpListenerRequest req, string path)
    {
        if (req.HttpMethod == "GET" && path == "/") return RegisterDevice(req.RawUrl);
        if (req.HttpMethod != "POST") return Fail("40400", "not found");
        JObject j = JObject.Parse(new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd());
        switch (path)
        {
            case "/auth": return Auth(j);
            case "/register": return RsRegister(j);
            case "/activate": return RsActivate(j);
            case "/login": return RsLogin(j);
        }
        return Fail("40400", "not found");
    }

    // Aliyun POP signature: "GET&%2F&" + percent-encode(sorted "k=v" pairs, each percent-encoded, joined by "&"),
    // HMAC-SHA1 keyed by AccessKeySecret + "&", Base64. The timestamp's ':' thus becomes %253A, as LotRegister signs it.
    static object RegisterDevice(string rawUrl)
    {
        int i = rawUrl.IndexOf('?');
        var q = (i < 0 ? "" : rawUrl.Substring(i + 1)).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "");
        string canon = string.Join("&", q.Where(p => p.Key != "Signature").OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        string sign = Convert.ToBase64String(Hmac(AccessKeySecret + "&", "GET&%2F&" + Uri.EscapeDataString(canon)));
        if (!q.TryGetValue("Signature", out string s) || s != sign || Get(q, "Action") != "RegisterDevice" || Get(q, "DeviceName") == "")
            return new { Success = false, Code = "SignatureDoesNotMatch" };
        string dn = q["DeviceName"];
        if (!devices.ContainsKey(dn)) devices[dn] = NewId();
        return new { Success = true, Data = new { DeviceName = dn, ProductKey = Get(q, "ProductKey"), DeviceSecret = devices[dn] } };
    }

    // Device auth: sign = lower-case hex HMAC-SHA1 of clientId{}deviceName{}productKey{}timestamp{}, keyed by the DeviceSecret.
    static object Auth(JObject j)
    {
        string dn = (string)j["deviceName"];
        if (dn == null || !devices.TryGetValue(dn, out string secret)) return new { code = 404, message = "device not found" };
        string text = "clientId" + j["clientId"] + "deviceName" + dn + "productKey" + j["productKey"] + "timestamp" + j["timestamp"];
        if ((string)j["sign"] != Hex(Hmac(secret, text))) return new { code = 401, message = "sign check failed" };
        return new { code = 0, message = "success", info = new { token = NewId() } };
    }

    // rs platform: sign = lower-case hex HMAC-SHA1 of name+value of the listed fields in order, keyed by the rs secret.
    static object RsCheck(JObject j, params string[] fields)
    {
        if (!Pids.Contains((string)j["pid"])) return Fail("40002", "unknown pid");
        string text = string.Concat(fields.Select(f => f + (string)j[f]));
        return (string)j["sign"] == Hex(Hmac(RsSecret, text)) && (string)j["mac"] != null ? null : Fail("40001", "sign check failed");
    }

    static object RsRegister(JObject j)
    {
        object fail = RsCheck(j, "mac", "nonce", "pid", "timestamp");
        if (fail != null) return fail;
        string mac = (string)j["mac"], secret = NewId().Substring(0, 30), sent = Encrypt(secret);
        rsSecrets[mac] = secret;
        return new { code = "20000", message = "success", deviceSecret = sent };
    }

    // Accepts a secret issued by /register to this mac, or a mouse's own 32-character secret.
    static object RsActivate(JObject j)
    {
        object fail = RsCheck(j, "deviceSecret", "mac", "pid", "timestamp");
        if (fail != null) return fail;
        string mac = (string)j["mac"], ds = (string)j["deviceSecret"] ?? "";
        bool issued = rsSecrets.TryGetValue(mac, out string secret) && secret == ds;
        if (!issued && !(ds.Length == 32 && ds.All(char.IsLetterOrDigit))) return Fail("40003", "invalid deviceSecret");
        rsPasswords[mac] = NewId().Substring(0, 16);
        rsTokens[mac] = NewId();
        return new { code = "20000", message = "success", password = rsPasswords[mac], token = rsTokens[mac] };
    }

    // The client sends rs_password_str, the password as EncryptionCBC keeps it (Base64 AES).
    static object RsLogin(JObject j)
    {
        object fail = RsCheck(j, "mac", "password", "pid", "timestamp");
        if (fail != null) return fail;
        string mac = (string)j["mac"], pw = (string)j["password"];
        if (!rsPasswords.TryGetValue(mac, out string p)) return Fail("40004", "device not activated");
        if (pw != Encrypt(p)) return Fail("40005", "wrong password");
        rsTokens[mac] = NewId();
        return new { code = "20000", message = "success", token = rsTokens[mac] };
    }

    static object Fail(string code, string message) => new { code, message };
    static string Get(Dictionary<string, string> q, string k) => q.TryGetValue(k, out string v) ? v : "";
    static string NewId() => Guid.NewGuid().ToString("N");
    static byte[] U(string s) => Encoding.UTF8.GetBytes(s);
    static byte[] Hmac(string key, string text) { using (var h = new HMACSHA1(U(key))) return h.ComputeHash(U(text)); }
    static string Hex(byte[] b) => string.Concat(b.Select(x => x.ToString("x2")));

    // AES-CBC/PKCS7, key RsSecret, IV RsNonce (UTF-8), Base64: what DecryptionCBC undoes.
    static string Encrypt(string s)
    {
        using (var a = Aes.Create())
        {
            a.Key = U(RsSecret); a.IV = U(RsNonce); a.Mode = CipherMode.CBC; a.Padding = PaddingMode.PKCS7;
            byte[] b = U(s);
            return Convert.ToBase64String(a.CreateEncryptor().TransformFinalBlock(b, 0, b.Length));
        }
    }
}
