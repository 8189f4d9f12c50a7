// B1-B8: the BLE bridge (torrerel's MouseTest) through the host's calls, on the Windows BLE stand-in. The bridge keeps
// its state in statics for the whole run (and has five device slots), so these tests run in the order written and
// change mice as a user does: the mouse in use goes out of reach (connected_fail at the bridge's next 3 s tick),
// then another one is turned on: a known one reconnects, a new one is found by the watcher. Release comes last:
// after it the bridge does not reconnect.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Newtonsoft.Json.Linq;
using torrerel;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

/// <summary>
/// xUnit finds the orderer by the type name "BleTests+AsWritten" in the Tests assembly. It sorts
/// cases by their method's metadata token, which keeps the B-numbered steps in declaration order.
/// </summary>
[TestCaseOrderer("BleTests+AsWritten", "Tests")]
public class BleTests
{
    public class AsWritten : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase =>
            cases.OrderBy(c => ((IReflectionMethodInfo)c.TestMethod.Method).MethodInfo.MetadataToken);
    }

    /// <summary>
    /// T is passed to Rig.Get together with a MouseTest member name, such as connected_ble_status
    /// or deviceWatcher.
    /// </summary>
    static readonly Type T = typeof(MouseTest);
    /// <summary>
    /// This collection gathers every lotDeviceConnect message of the whole run, because each test's
    /// constructor registers another callback that adds to it.
    /// </summary>
    static readonly BlockingCollection<string> connection = new BlockingCollection<string>();
    /// <summary>
    /// Only the entries in this array are written out as "ble" devices. An entry's Parent shows
    /// whether it is in reach at all.
    /// </summary>
    static readonly JArray mice = new JArray();
    /// <summary>
    /// nmmouse's first frame and first reply carry the same hex, so the subscription frame and the
    /// reply hold identical bytes.
    /// </summary>
    static readonly JObject vmouse = Mouse("vmouse.json"), nmmouse = Mouse("nmmouse.json", m => m["frames"][0]["hex"] = m["replies"][0]["then"][0]["hex"] = "22021000004E4D4B3100000000E01020304052");
    /// <summary>
    /// connected tracks whether the bridge's last message was connected_success. Unplug expects a
    /// connected_fail only while it is true.
    /// </summary>
    static bool connected;
    static int count;

    /// <summary>
    /// xUnit builds a new BleTests for each test, so lotDeviceConnect is called again before every
    /// test.
    /// </summary>
    public BleTests() => new MouseTest().lotDeviceConnect(Rig.Input(connection)).Wait();

    static string Hex(string text) => BitConverter.ToString(Encoding.UTF8.GetBytes(text)).Replace("-", "");

    /// <summary>
    /// Edits to mice take effect only when Write stores the whole array again.
    /// </summary>
    static void Write() => Rig.Hardware(new JObject { ["ble"] = mice }.ToString());

    /// <summary>A mouse from stubs/hardware with an id of its own, changed as the test needs.</summary>
    static JObject Mouse(string fixture, Action<JObject> change = null)
    {
        var mouse = (JObject)JObject.Parse(Rig.Fixture(fixture))["ble"][0];
        // Detaching the entry from the fixture lets mice.Add take this very object rather than a
        // copy. Use's Parent checks depend on that.
        mouse.Remove();
        // The id keeps its first 56 characters and ends in the counter as two hex digits, so the
        // tenth mouse ends in "0a".
        mouse["id"] = ((string)mouse["id"]).Remove(56) + (++count).ToString("x2");
        change?.Invoke(mouse);
        return mouse;
    }

    /// <summary>Every mouse goes out of reach.</summary>
    static void Unplug()
    {
        foreach (var mouse in mice) mouse["connected"] = false;
        Write();
        // The bridge notices the loss on its next tick. The message is awaited only when a
        // connection had been reported.
        if (connected) Assert.Equal("connected_fail", Rig.Next(connection));
        connected = false;
    }

    /// <summary>The mouse is the one in reach and the bridge has said it is connected.</summary>
    static void Use(JObject mouse)
    {
        // Nothing is done when this mouse is already listed, marked connected and reported
        // connected.
        if (connected && mouse.Parent == mice && (bool)mouse["connected"]) return;
        Unplug();
        // A mouse is added once. Later uses only flip its "connected" flag.
        if (mouse.Parent == null) mice.Add(mouse);
        mouse["connected"] = true;
        Write();
        Assert.Equal("connected_success", Rig.Next(connection));
        connected = true;
        Assert.True(Rig.WaitFor(() => (int)Rig.Get(T, "connected_ble_status") == 2));
    }

    /// <summary>getDeviceInfo's lines up to the version (later ones are the refresh's replies).</summary>
    static string[] Info()
    {
        var got = new BlockingCollection<string>();
        new MouseTest().getDeviceInfo(Rig.Input(got)).Wait();
        // Take on a BlockingCollection enumerates a snapshot without removing items, so at most 11
        // lines that arrived before Wait returned are read. After Unplug that is one empty line.
        return got.Take(11).ToArray();
    }

    /// <summary>Asks for the info, which starts a refresh, and asks again until the info holds what the mouse replied.</summary>
    static string[] Refreshed(Func<string[], bool> replied)
    {
        File.Delete(Rig.WritesFile);
        Info();
        // Refreshed first waits until get_version's hex shows up among the writes, then reads the
        // info again until the predicate holds.
        Assert.True(Rig.WaitFor(() => Rig.Writes().Contains(Hex("get_version"))));
        string[] info = null;
        // info is assigned inside the lambda, so the info returned is the one that passed.
        Assert.True(Rig.WaitFor(() => replied(info = Info())));
        return info;
    }

    static string SetDpi(string value)
    {
        var got = new BlockingCollection<string>();
        File.Delete(Rig.WritesFile);
        // setDPI's task result must be exactly "sucess". The DPI answer comes through the callback
        // and is returned.
        Assert.Equal("sucess", new MouseTest().setDPI(Rig.Input(got, value)).Result);
        return Rig.Next(got);
    }

    [Fact]
    public void B1_FindsConnectsAndLosesThePairedMouse()
    {
        MouseTest.testconnectack("connected_fail");
        MouseTest.testconnectack("connected_success");
        // The two statuses reach the callback in no fixed order, so they are sorted before
        // comparing.
        Assert.Equal(new[] { "connected_fail", "connected_success" }, new[] { Rig.Next(connection), Rig.Next(connection) }.OrderBy(s => s));
        mice.Add(Mouse("vmouse.json", m => m["paired"] = false));
        mice.Add(Mouse("vmouse.json", m => m["name"] = "Keyboard"));
        Write();
        // Neither the unpaired VMouse nor the entry named Keyboard may connect within 4.5 s, which
        // is longer than the bridge's 3 s tick.
        Assert.Null(Rig.Next(connection, 4500));
        Use(vmouse);
        Assert.True(Rig.WaitFor(() => Info()[7] == "{\"SN\":\"VM2406A0123\"}"));
        Use(nmmouse);
        // The expected MAC is the id from character 41 on, with colons dropped and uppercased, so
        // "ab:cd" would give "ABCD".
        string mac = "{\"MAC\":\"" + ((string)nmmouse["id"]).Substring(41).Replace(":", "").ToUpper() + "\"}";
        Assert.True(Rig.WaitFor(() => Info()[6] == mac));
        Assert.Equal("{\"brand\":\"NMK1\"}", Info()[2]);
        // Setting STANDIN_BT_STATE to 1 is expected to bring connected_fail and status 3. The
        // variable is cleared again before the next check.
        Environment.SetEnvironmentVariable("STANDIN_BT_STATE", "1");
        Assert.Equal("connected_fail", Rig.Next(connection));
        Assert.True(Rig.WaitFor(() => (int)Rig.Get(T, "connected_ble_status") == 3));
        Environment.SetEnvironmentVariable("STANDIN_BT_STATE", null);
        Assert.Null(Rig.Next(connection, 3500));     // the lost link is told once
        // connected is reset by hand, so the next Use does not wait for a second connected_fail.
        connected = false;
    }

    [Fact]
    public void MiceWithFewServicesOrCharacteristicsConnect()
    {
        var vmouse3 = JObject.Parse(Rig.Fixture("vmouse.json"));
        vmouse3["ble"][0]["services"][1].Remove();
        // HostBle runs the host on an edited fixture: a VMouse without its second service must
        // still connect. An NMMouse missing the first characteristic of its eighth service must
        // still release with success.
        Assert.Contains("lotDeviceConnect: connected_success", BleCloudTests.HostBle(vmouse3).output);
        var nmmouse1 = JObject.Parse(Rig.Fixture("nmmouse.json"));
        nmmouse1["ble"][0]["services"][7]["characteristics"][0].Remove();
        Assert.Contains("releaseLd2: success", BleCloudTests.HostBle(nmmouse1).output);
    }

    [Fact]
    public void ValuesWithoutAKnownFormatAreReadLittleEndian()
    {
        // Format 0x06 is not one of the stub's named types. The bytes 34 12 read little-endian
        // give 0x1234 = 4660.
        Assert.True(BLEComm.BLE_Info.FormatValueByPresentation(new byte[] { 0x34, 0x12 }.AsBuffer(), new Windows.Devices.Bluetooth.GenericAttributeProfile.GattPresentationFormat { FormatType = 0x06 }, out string value));
        Assert.Equal("4660", value);
    }

    [Fact]
    public void B2_InitLd2SaysWhetherAMouseIsConnected()
    {
        var init = new BlockingCollection<string>();
        // initLd2 returns success even with no mouse in reach, since B1 ended disconnected. The
        // callback then carries init_fail.
        Assert.Equal("success", new MouseTest().initLd2(Rig.Input(init)).Result);
        Assert.Equal("init_fail", Rig.Next(init));
        Use(vmouse);
        new MouseTest().initLd2(Rig.Input(init)).Wait();
        Assert.Equal("init_success", Rig.Next(init));
    }

    [Fact]
    public void B3_DeviceInfoHasWhatTheMouseReplied()
    {
        Use(vmouse);
        var replied = new[] { "{\"VID\":\"0x6675\"}", "{\"PID\":\"0x8601\"}", "{\"brand\":\"VM\"}", "{\"battery_power\":\"86\"}", "{\"CPI\":\"1600\"}",
            "{\"CPI_list\":\"800,1600,2400,3200\"}", "{\"MAC\":\"C8478C102031\"}", "{\"SN\":\"VM2406A0123\"}", "{\"version\":\"v2.3.1\"}" };
        // Lines starting with {"HS_ are ignored. The other nine must match the replies in order.
        Refreshed(info => info.Where(line => !line.StartsWith("{\"HS_")).SequenceEqual(replied));
        foreach (var query in new[] { "get_battery_power", "get_brand", "get_CPI", "get_CPI_list", "get_MAC" })
            Assert.Contains(Hex("-$${\"cmd\":\"" + query + "\"}$$-"), Rig.Writes());
        Unplug();
        // With every mouse out of reach, getDeviceInfo sends one empty line.
        Assert.Equal(new[] { "" }, Info());
    }

    [Fact]
    public void B4_SetDpiWritesTheMouseAndReportsItsAnswer()
    {
        Use(vmouse);
        Assert.Equal("success", SetDpi("1600"));
        Assert.Contains(Hex("-$${\"cmd\":\"set_config\",\"set_CPI\":\"1600\"}$$-"), Rig.Writes());
        Use(nmmouse);
        foreach (var (dpi, level) in new[] { ("800", 1), ("1200", 2), ("1800", 3), ("2400", 4), ("1000", 1) })
        {
            Assert.Equal("success", SetDpi(dpi));
            // Each write record is a space, the hex of the bytes and a newline. The level must be
            // 1 for 800 and 1000, 2 for 1200, 3 for 1800 and 4 for 2400.
            Assert.Contains(" 0601010" + level + "\n", Rig.Writes());
        }
    }

    [Fact]
    public void RepliesFillTheInfoAndItsDefaults()
    {
        // The text get_CPI" with its closing quote occurs in get_CPI's request but not in
        // get_CPI_list's.
        vmouse["replies"] = JArray.FromObject(new[] { ("get_brand", "{\"brand\":\"V\"}"), ("get_CPI\"", "{\"CPI\":\"1250\"}"),
            ("get_CPI_list", "{\"CPI_list\":\"400,1250\"}"), ("get_MAC", "{\"MAC\":\"\"}") }.Select(r => new { when = r.Item1, then = new[] { new { text = r.Item2 } } }));
        Use(vmouse);
        string mac = Info()[6];
        // The test expects a brand of "Vmouse" although "V" was replied, a CPI of 800 although
        // 1250 was replied, the list as sent, and the MAC from before the empty reply.
        Refreshed(info => new[] { info[2], info[4], info[5], info[6] }.SequenceEqual(new[] { "{\"brand\":\"Vmouse\"}", "{\"CPI\":\"800\"}", "{\"CPI_list\":\"400,1250\"}", mac }));
        Assert.NotEqual("{\"MAC\":\"\"}", mac);
    }

    [Fact]
    public void NMMouseRepliesReachTheCommandCallback()
    {
        var cpiList = new JObject { ["text"] = "{\"CPI_list\":\"800,1600\"}" };
        Use(nmmouse);
        ((JArray)nmmouse["replies"][2]["then"]).Add(cpiList);
        Write();
        var cmd = new BlockingCollection<string>();
        new MouseTest().setBleCMDCallback(Rig.Input(cmd)).Wait();
        Assert.Equal("success", SetDpi("1600"));
        Assert.True(Rig.WaitFor(() => cmd.Contains(Hex((string)cpiList["text"]))));
        cpiList.Remove();
    }

    [Fact]
    public void B8_InitCallbackAndCommandWrite()
    {
        var init = new BlockingCollection<bool>();
        // init.Add receives the init callback's bool. The fresh VMouse has a new id, so the
        // watcher must find it as a new device.
        new MouseTest().setinint_callback(init.Add);
        Use(Mouse("vmouse.json"));
        Assert.True(init.TryTake(out bool ok, 10000) && ok);
        Assert.True(new MouseTest().Write_Command_Async(new byte[] { 1, 2, 3 }.AsBuffer()).Result);
        Assert.Contains(" 010203\n", Rig.Writes());
    }

    [Fact]
    public void TypeComesFromTheServicesAndCharacteristicsFromTheirUuids()
    {
        // The first mouse is an NMMouse named VMouse and still gets the NMMouse DPI record. The
        // second is a VMouse named AI Mouse, with its services and characteristics reversed, and
        // still gets JSON set_CPI.
        Use(Mouse("nmmouse.json", m => m["name"] = "VMouse"));
        Assert.Equal("success", SetDpi("1200"));
        Assert.Contains(" 06010102\n", Rig.Writes());
        Use(Mouse("vmouse.json", m => { m["name"] = "AI Mouse"; m["services"][3]["characteristics"] = new JArray(m["services"][3]["characteristics"].Reverse()); m["services"] = new JArray(m["services"].Reverse()); }));
        Assert.Equal("success", SetDpi("3200"));
        Assert.Contains(Hex("\"set_CPI\":\"3200\""), Rig.Writes());
    }

    [Fact]
    public void B7_ReleaseLd2StopsTheWatcherAndSavesMouseIni()
    {
        // Release runs while the bridge is disconnected with its watcher running. The ini file is
        // deleted first, so the MAC= line must come from this release.
        Unplug();
        Assert.True(Rig.WaitFor(() => Rig.Get(T, "deviceWatcher") != null));
        string ini = (string)Rig.Get(T, "filename_config");
        Assert.True(Rig.WaitFor(() => (int)Rig.Get(T, "connected_ble_status") == 3));
        File.Delete(ini);
        var got = new BlockingCollection<string>();
        new MouseTest().releaseLd2(Rig.Input(got)).Wait();
        Assert.Equal("success", Rig.Next(got));
        // After release the bridge's deviceWatcher field must be null.
        Assert.Null(Rig.Get(T, "deviceWatcher"));
        Assert.Contains("MAC=", File.ReadAllText(ini));
    }
}
