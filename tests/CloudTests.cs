/*
 * Drives USB and BLE mouse activation against a cloud that Rig.Cloud switches on or off, and
 * checks what reaches the mouse. UsbSession scans a 6675:8601 mouse whose info interface sends one
 * JSON report. It then starts a session, waits until the activated state has been written,
 * releases the session and returns the write log. CloudTests reads static MOUSEUSB fields around
 * these sessions to see the token and secret they leave behind. BleCloudTests runs Host.exe as a
 * child process for each case, points it at a temporary hardware file and write log through
 * environment variables, and matches the host's printed lines and the decoded writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using elecUSBMouse;
using Newtonsoft.Json.Linq;
using Xunit;

public class CloudTests
{
    /// <summary>
    /// MOUSEUSB keeps its session state in fields of the type, so the tests read and set them by
    /// name through Rig with this Type.
    /// </summary>
    static readonly Type M = typeof(MOUSEUSB);

    /// <summary>
    /// Upper-case hex of the UTF-8 bytes with no separators, the form searched for in Rig.Writes();
    /// "ab" gives "6162".
    /// </summary>
    static string Hex(string text) => BitConverter.ToString(Encoding.UTF8.GetBytes(text)).Replace("-", "");

    /// <summary>A session on a 6675:8601 mouse whose info interface reports the JSON; answers what was written to the mouse.</summary>
    static string UsbSession(string json)
    {
        var hw = JObject.Parse(UsbTests.Mouse("6675", "8601", "mi_03", "mi_04"));
        // A report length of 100 fits the longest JSON used here behind its leading 00 byte: the
        // 85-character JSON with the 32-character secret makes 86 bytes.
        hw["usb"][1]["reportLength"] = 100;
        hw["usb"][1]["frames"] = new JArray(new JObject { ["hex"] = "00" + Hex(json), ["afterMs"] = 300 });
        var m = new MOUSEUSB();
        // The test callback is set before the scan, in the same order as every session start in
        // these tests.
        m.setUSBCMDTestCallback(Rig.Input(null)).Wait();
        UsbTests.Scan(hw.ToString());
        // The write log is cleared so the returned writes hold only this session.
        System.IO.File.Delete(Rig.WritesFile);
        Assert.Equal("success", m.initAIUSB(Rig.Input(null)).Result);
        // the activated state is the last command: its final report follows the one naming the state
        Assert.True(Rig.WaitFor(() => Regex.IsMatch(Rig.Writes(), Hex("ted_dtate\":\"") + "3[01]" + Hex("\"}") + ".*\n.* 052D00")));
        // Release also restarts the timer that releaseAIUSB stops, so the next UsbSession can run.
        UsbSessionTests.Release();
        return Rig.Writes();
    }

    /// <summary>
    /// Four sessions share the static state. A valid 32-character secret is activated directly. An
    /// invalid one is first replaced by a 30-character secret sent with set_config. A new MAC and
    /// brand with auth_res false goes the same way and sets auth_res again. With the cloud off, or
    /// with no API URL, the mouse is told state 0.
    /// </summary>
    [Fact]
    public void UsbMouseIsActivatedFromTheSecretItReports()
    {
        Rig.Cloud(true);
        // told1 and told0 are the tail of the activated-state write with value 1 or 0; secretSet
        // is a piece from the middle of a set_config write that sets set_deviceSecret.
        string told1 = Hex("ted_dtate\":\"1\"}"), told0 = Hex("ted_dtate\":\"0\"}"), secretSet = Hex("nfig\",\"set_device");
        // The token starts empty, so the length check below proves that this session obtained one.
        Rig.Set(M, "rs_token_str", "");
        string writes = UsbSession("{\"MAC\":\"A1B2C3D4E5F6\",\"brand\":\"M5\",\"deviceSecret\":\"0123456789abcdef0123456789ABCDEF\"}");
        Assert.Contains(told1, writes);
        Assert.DoesNotContain(secretSet, writes);
        Assert.True(((string)Rig.Get(M, "rs_token_str")).Length > 3);

        writes = UsbSession("{\"MAC\":\"A1B2C3D4E5F6\",\"brand\":\"M5\",\"deviceSecret\":\"not a secret\"}");
        // Order matters: the new secret must be written before the mouse hears that it is
        // activated.
        Assert.True(writes.IndexOf(secretSet) >= 0 && writes.IndexOf(told1) > writes.IndexOf(secretSet), writes);
        Assert.Equal(30, ((string)Rig.Get(M, "deviceSecret_str")).Length);

        // auth_res is cleared so the wait below can only succeed if this session sets it.
        Rig.Set(M, "auth_res", false);
        writes = UsbSession("{\"MAC\":\"A1B2C3D4E5F7\",\"brand\":\"V8\",\"deviceSecret\":\"x\"}");
        Assert.True(writes.IndexOf(secretSet) >= 0 && writes.IndexOf(told1) > writes.IndexOf(secretSet), writes);
        Assert.True(Rig.WaitFor(() => (bool)Rig.Get(M, "auth_res")));

        Rig.Cloud(false);
        Assert.Contains(told0, UsbSession("{\"MAC\":\"A1B2C3D4E5F6\",\"brand\":\"M5\",\"deviceSecret\":\"0123456789abcdef0123456789ABCDEF\"}"));
        string url = MOUSEUSB.rs_api_url;
        MOUSEUSB.rs_api_url = "";                   // no platform set: refused as when it is down
        Assert.Contains(told0, UsbSession("{\"MAC\":\"A1B2C3D4E5F6\",\"brand\":\"M5\",\"deviceSecret\":\"0123456789abcdef0123456789ABCDEF\"}"));
        // Restored so later tests reach the platform again.
        MOUSEUSB.rs_api_url = url;
    }
}

public class BleCloudTests
{
    /// <summary>The host's ble run (example/Host.cs) in a process of its own on the VMouse of stubs/hardware, replying the
    /// given deviceSecret; answers what the host printed and what was written to the mouse.</summary>
    static (string output, string writes) HostBle(string deviceSecret)
    {
        var hw = JObject.Parse(Rig.Fixture("vmouse.json"));
        // Only the fixture's get_deviceSecret reply is rewritten to carry the given secret; Single
        // throws if the fixture holds none or several such replies.
        hw["ble"][0]["replies"].Single(r => (string)r["when"] == "get_deviceSecret")["then"][0]["text"] = "{\"deviceSecret\":\"" + deviceSecret + "\"}";
        return HostBle(hw);
    }

    internal static (string output, string writes) HostBle(JObject hw)
    {
        // A new GUID name for each run keeps repeated hosts from sharing a hardware file or write
        // log, and the log starts empty so only this host's writes are read.
        string file = Path.Combine(Rig.Dir, "cloud-" + Guid.NewGuid().ToString("N") + ".json"), writes = file + ".writes";
        System.IO.File.WriteAllText(file, hw.ToString());
        System.IO.File.WriteAllText(writes, "");
        // Host.exe runs under mono from the test output directory with the arguments ble 5; only
        // stdout is redirected, and ReadToEnd returns once the host closes it.
        var host = new ProcessStartInfo("mono", "Host.exe ble 5") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
        host.EnvironmentVariables["STANDIN_HARDWARE"] = file;
        host.EnvironmentVariables["STANDIN_WRITES"] = writes;
        string output = Process.Start(host).StandardOutput.ReadToEnd();
        // The second space-separated field of each log line is the hex of one write; it is turned
        // back into bytes and text, one write per line, so JSON written over BLE can be matched.
        return (output, string.Concat(System.IO.File.ReadAllLines(writes).Select(l => Encoding.UTF8.GetString(Standin.Hardware.Bytes(new JObject { ["hex"] = l.Split(' ')[1] })) + "\n")));
    }

    [Fact]
    public void BleMouseIsActivatedAndItsTokensServeTheHost()
    {
        Rig.Cloud(true);
        string secret = Guid.NewGuid().ToString("N");
        var (output, writes) = HostBle(secret);
        Assert.Contains("lotBusinessAuth: success", output);
        // Every logbledebug.txt under the Host application-data folder is searched, so the secret
        // must appear in none of them.
        foreach (string log in Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Host"), "logbledebug.txt", SearchOption.AllDirectories))
            Assert.DoesNotContain(secret, System.IO.File.ReadAllText(log));
        Assert.Contains("\"set_activated_dtate\":\"1\"", writes);
        // A token of 32 lower-case hex digits shows that the device token came back.
        Assert.Matches("getDeviceToken: [0-9a-f]{32}\n", output);
        Assert.Contains("getDeviceAuthStatus: true", output);
        Assert.Contains("freshToken: true", output);
        Assert.Matches("getDeviceInfo: {\"HS_TOKEN\":\"[0-9a-f]+\"}", output);
    }

    [Fact]
    public void BleMouseWithAnInvalidSecretIsRegisteredFirst()
    {
        Rig.Cloud(true);
        var (output, writes) = HostBle("not a secret");
        // A 30-character secret must be written, and on a later line the activated state 1.
        Assert.Matches("\"set_deviceSecret\":\"[^\"]{30}\"}[^\n]*\n(.*\n)*.*\"set_activated_dtate\":\"1\"", writes);
        Assert.Contains("getDeviceAuthStatus: true", output);
    }

    [Fact]
    public void BleNMMouseIsToldOfItsActivationV8AfterRegisterDevice()
    {
        Rig.Cloud(true);
        var (output, writes) = HostBle(JObject.Parse(Rig.Fixture("nmmouse-v8.json")));
        Assert.Matches("\"set_deviceSecret\":\"[0-9a-f]{32}\"}[^\n]*\n(.*\n)*.*\"set_activated_dtate\":\"1\"", writes);
        (output, writes) = HostBle(JObject.Parse(Rig.Fixture("nmmouse-v8.json").Replace("00005638", "00004E4D")));
        Assert.Contains("getDeviceAuthStatus: true", output);
        Assert.Contains("\"set_activated_dtate\":\"1\"", writes);
    }

    [Fact]
    public void BleActivationFailsWithoutTheServer()
    {
        Rig.Cloud(false);
        var (output, writes) = HostBle("0123456789abcdef0123456789ABCDEF");
        Assert.Contains("lotBusinessAuth: fail", output);
        Assert.Contains("\"set_activated_dtate\":\"0\"", writes);
        Assert.Contains("getDeviceAuthStatus: false", output);
        Assert.Contains("freshToken: false", output);
        // With the cloud off, LotLogin answers -1 when called directly.
        Assert.Equal("-1", new torrerel.MouseTest().LotLogin("E01020304058", "0123456789abcdef0123456789ABCDEF"));
    }
}
