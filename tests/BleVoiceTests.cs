// B5: button commands and voice from the BLE bridge's AI characteristics (003 MouseTest) to the host's callbacks.
// The host's runs go in a process of their own each (Host.exe ble, as BleCloudTests does), so the bridge's statics
// and connection stay as BleTests keeps them; the rules call the two handlers directly. Independent PCM in
// tests/data: sbc-frame.pcm is sbcdec's output for vmouse.json's first SBC frame, adpcm-block.pcm Python's
// audioop.adpcm2lin of nmmouse.json's first ADPCM block (nibbles swapped back to audioop's order).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Newtonsoft.Json.Linq;
using torrerel;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Xunit;

public class BleVoiceTests
{
    static readonly Type T = typeof(MouseTest);
    const string VMouseAi = "0783b03e-8535-b5a0-7140-a304d2194cb8", NMMouseAi = "0000ae02-0000-1000-8000-00805f9b34fb";
    const string Adpcm = "Characteristic_ValueChangedAI", Sbc = "Characteristic_ValueChangedAI_zh";

    static string Cmd(string code) => "0A67FF18BC" + code + "00040101C045028A0FA5";

    /// <summary>The host's ble run on the hardware: the button commands (mapped, or a 9F frame's own hex) and the
    /// byte counts of the voice batches the host was given.</summary>
    static (string[] cmd, int[] data) HostBle(JObject hw)
    {
        string file = Path.Combine(Rig.Dir, "voice-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(file, hw.ToString());
        var host = new ProcessStartInfo("mono", "Host.exe ble 4") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
        host.EnvironmentVariables["STANDIN_HARDWARE"] = file;
        host.EnvironmentVariables["STANDIN_WRITES"] = file + ".writes";
        var lines = Process.Start(host).StandardOutput.ReadToEnd().Split('\n');
        return (lines.Where(l => l.StartsWith("setBleCMDCallback: 0A67") || l.StartsWith("setBleCMDCallback: 9F")).Select(l => l.Substring(19)).ToArray(),
            lines.Where(l => l.StartsWith("setBleDATACallback: ")).Select(l => Convert.FromBase64String(l.Substring(20)).Length).ToArray());
    }

    static JObject Fixture(string name) => JObject.Parse(Rig.Fixture(name));

    static byte[][] Voice(string fixture, string uuid) => Fixture(fixture)["ble"][0]["frames"].OfType<JObject>()
        .Where(f => (string)f["uuid"] == uuid).Select(Standin.Hardware.Bytes).Where(b => b.Length == 128).ToArray();

    static byte[] Pcm(string name) => File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name));

    static void Send(string handler, byte[] frame) =>
        Rig.Call(T, handler, new MouseTest(), null, new GattValueChangedEventArgs { CharacteristicValue = frame.AsBuffer() });

    /// <summary>The frames one by one: no batch before the last, which completes one; answers it.</summary>
    static byte[] Batch(BlockingCollection<string> data, string handler, byte[][] frames)
    {
        Assert.True(Rig.WaitFor(() => !(bool)Rig.Get(T, "data_deal")));
        foreach (var f in frames.Take(frames.Length - 1)) Send(handler, f);
        Assert.Null(Rig.Next(data, 300));
        Send(handler, frames.Last());
        return Convert.FromBase64String(Rig.Next(data));
    }

    /// <summary>A session as between lotDeviceConnect (which starts the SBC decoder) and releaseLd2 (BleTests may have
    /// released the bridge before).</summary>
    static void Session()
    {
        if (Rig.Get(T, "ble_Characteristic") == null) Rig.Set(T, "ble_Characteristic", new GattCharacteristic[5]);
        MouseTest.Init_sbc();
    }

    static BlockingCollection<string> DataCallback()
    {
        Session();
        var data = new BlockingCollection<string>();
        new MouseTest().setBleDATACallback(Rig.Input(data)).Wait();
        return data;
    }

    [Fact]
    public void NMMouseButtonsAndAdpcmVoiceReachTheHost()
    {
        var (cmd, data) = HostBle(Fixture("nmmouse.json"));
        Assert.Equal(new[] { Cmd("31"), Cmd("32") }, cmd);   // the 20-byte frame holding 9F020103 (42) is ignored
        Assert.Equal(new[] { 4960, 4960 }, data);
    }

    [Fact]
    public void VMouseButtonsAndSbcVoiceReachTheHost()
    {
        var (cmd, data) = HostBle(Fixture("vmouse.json"));
        Assert.Equal(new[] { Cmd("21"), Cmd("22") }, cmd);
        Assert.Equal(new[] { 5120, 5120 }, data);
    }

    [Fact]
    public void ButtonFramesMapAsOnTheControlCharacteristic()
    {
        var table = new[] { ("9F020109", "21"), ("9F020110", "22"), ("9F020101", "31"), ("9F020102", "32"), ("9F020103", "42"), ("9F020111", "25"),
            ("9F020112", "26"), ("9F020106", "43"), ("9F020113", "27"), ("9F020114", "28"), ("05FFF1FEC09F0104", "35"), ("05FFF1FEC09F0105", "36"),
            ("05FFF1FEC09F0107", "37"), ("05FFF1FEC09F0108", "38") };
        var hw = Fixture("nmmouse.json");
        hw["ble"][0]["frames"] = new JArray(table.Select(t => t.Item1).Append("9F020199").Select((code, i) =>
            new JObject { ["hex"] = code.PadRight(32, '0'), ["uuid"] = NMMouseAi, ["afterMs"] = i == 0 ? 1500 : 50 }));
        Assert.Equal(table.Select(t => Cmd(t.Item2)).Append("9F020199".PadRight(32, '0')), HostBle(hw).cmd);
    }

    [Fact]
    public void AdpcmBlocksAreDecodedAndBatchedByTen()
    {
        var data = DataCallback();
        Rig.Set(T, "count_send_data", 0);
        var blocks = Voice("nmmouse.json", NMMouseAi).Take(10).ToArray();
        byte[] first = Batch(data, Adpcm, blocks);
        Assert.Equal(4960, first.Length);
        Assert.Equal(Pcm("adpcm-block.pcm"), first.Take(496));
        Assert.Equal(first, Batch(data, Adpcm, blocks));
    }

    [Fact]
    public void SbcFramesAreDecodedAndBatchedByTwenty()
    {
        var data = DataCallback();
        Rig.Set(T, "count_send_sbc", 0);
        var frames = Voice("vmouse.json", VMouseAi).Take(5).ToArray();
        byte[] first = Batch(data, Sbc, frames);  // the decoder's state starts afresh (Session), as sbcdec's does
        Assert.Equal(5120, first.Length);
        Assert.Equal(Pcm("sbc-frame.pcm"), first.Take(256));
        MouseTest.Init_sbc();
        Assert.Equal(first, Batch(data, Sbc, frames));
    }

    [Fact]
    public void OtherFramesAreIgnoredAndNoCallbackIsNeededNorAReleasedSession()
    {
        Session();
        Rig.Set(T, "m_back_cmdget", null);
        Rig.Set(T, "m_back_dataget", null);
        var raw = new ConcurrentQueue<int>();
        MouseTest.CallbackRecorder voice = f => raw.Enqueue(f.Length);
        MouseTest.CallbackCmdInfo button = f => raw.Enqueue(-f.Length);
        MouseTest.dataGetInfo += voice;
        MouseTest.cmdGetInfo += button;
        var kept = Rig.Get(T, "ble_Characteristic");
        Rig.Set(T, "ble_Characteristic", null);    // released: dropped
        Send(Adpcm, new byte[16]);
        Send(Sbc, new byte[128]);
        Rig.Set(T, "ble_Characteristic", kept);
        foreach (var (handler, batch) in new[] { (Adpcm, 10), (Sbc, 5) })
            foreach (var n in Enumerable.Repeat(128, batch).Concat(new[] { 16, 20, 1 }))
                Send(handler, new byte[n]);
        MouseTest.dataGetInfo -= voice;
        MouseTest.cmdGetInfo -= button;
        Assert.Equal(Enumerable.Repeat(128, 10).Append(-16).Concat(Enumerable.Repeat(128, 5)).Append(-16), raw);
        Assert.False((bool)Rig.Get(T, "data_deal"));
    }
}
