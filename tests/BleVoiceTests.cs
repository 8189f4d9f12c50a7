// B5: button commands and voice from the BLE bridge (torrerel's MouseTest) to the host's callbacks. The host's runs go in a
// process of their own each (Host.exe ble, as BleCloudTests does), so the bridge's statics and connection stay as
// BleTests keeps them.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

public class BleVoiceTests
{
    static string Cmd(string code) => "0A67FF18BC" + code + "00040101C045028A0FA5";

    /// <summary>The host's ble run on the hardware: the button commands and the byte counts of the voice batches the
    /// host was given.</summary>
    static (string[] cmd, int[] data) HostBle(JObject hw)
    {
        string file = Path.Combine(Rig.Dir, "voice-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(file, hw.ToString());
        var host = new ProcessStartInfo("mono", "Host.exe ble 4") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
        host.EnvironmentVariables["STANDIN_HARDWARE"] = file;
        host.EnvironmentVariables["STANDIN_WRITES"] = file + ".writes";
        var lines = Process.Start(host).StandardOutput.ReadToEnd().Split('\n');
        return (lines.Where(l => l.StartsWith("setBleCMDCallback: 0A67")).Select(l => l.Substring(19)).ToArray(),
            lines.Where(l => l.StartsWith("setBleDATACallback: ")).Select(l => Convert.FromBase64String(l.Substring(20)).Length).ToArray());
    }

    static JObject Fixture(string name) => JObject.Parse(Rig.Fixture(name));

    [Fact]
    public void NMMouseButtonsAndAdpcmVoiceReachTheHost()
    {
        var (cmd, data) = HostBle(Fixture("nmmouse.json"));
        Assert.Equal(new[] { Cmd("31"), Cmd("32") }, cmd);   // the AI channel's 20-byte frame holding 9F020103 is ignored
        Assert.Equal(new[] { 4960, 4960 }, data);
    }

    [Fact]
    public void VMouseButtonsAndSbcVoiceReachTheHost()
    {
        var (cmd, data) = HostBle(Fixture("vmouse.json"));
        Assert.Equal(new[] { Cmd("21"), Cmd("22") }, cmd);
        Assert.Equal(new[] { 5120, 5120 }, data);
    }
}
