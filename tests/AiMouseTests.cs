/*
 * These tests drive MouseBle the way a caller does, against a hardware description built from the
 * aimouse fixture. Start gives the fixture's first BLE entry a fresh id suffix, lets a test edit
 * it, clears the recorded writes, attaches every event and then calls initLd2. Each event becomes
 * a "name: value" string in a blocking collection, which Rig.Next takes in arrival order, with a
 * timeout. The tests check which devices initialise, the JSON queries written to the mouse, the
 * replies passed back as info, and frames reported by their size, until release.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using AIMOUSE;
using Newtonsoft.Json.Linq;
using Xunit;

public class AiMouseTests
{
    /// <summary>A MouseBle as a caller uses it: every event collected as "event: value".</summary>
    static MouseBle Start(BlockingCollection<string> got, Action<JObject> change = null)
    {
        var hw = JObject.Parse(Rig.Fixture("aimouse.json"));
        // Four hex characters of a new Guid make each Start's device id differ from the one
        // before.
        hw["ble"][0]["id"] += Guid.NewGuid().ToString("N").Substring(0, 4);
        change?.Invoke((JObject)hw["ble"][0]);
        Rig.Hardware(hw.ToString());
        System.IO.File.Delete(Rig.WritesFile);
        var mouse = new MouseBle();
        mouse.initStatusFinish += ok => got.Add("init: " + ok);
        mouse.deviceGetInfo += info => got.Add("info: " + info);
        mouse.dataGetInfo += data => got.Add("data: " + data.Length);
        mouse.cmdGetInfo += cmd => got.Add("cmd: " + cmd.Length);
        mouse.lotAuth += ok => got.Add("lot: " + ok);
        mouse.setinint_callback(ok => got.Add("callback: " + ok));
        mouse.initLd2();
        return mouse;
    }

    [Fact]
    public void InitConnectsTheVMouseOnly()
    {
        var got = new BlockingCollection<string>();
        var other = Start(got, m => m["name"] = "VMouse2");
        // Nothing arrives within 3000 ms for the entry renamed VMouse2, so initLd2 reported
        // neither success nor failure for it.
        Assert.Null(Rig.Next(got, 3000));
        other.releaseLd2();
        var mouse = Start(got);
        Assert.Equal(new[] { "init: True", "callback: True" }, new[] { Rig.Next(got), Rig.Next(got) });
        mouse.releaseLd2();
        // initLd2 on the same instance after releaseLd2 must report init and callback again.
        mouse.initLd2();
        Assert.Equal(new[] { "init: True", "callback: True" }, new[] { Rig.Next(got), Rig.Next(got) });
        mouse.releaseLd2();
    }

    [Fact]
    public void InitFailsWithoutTheFourthServiceOrItsFourCharacteristics()
    {
        var got = new BlockingCollection<string>();
        // RemoveAt(3) drops the fourth service. The second Start keeps that service but only its
        // first two characteristics.
        var mouse = Start(got, m => ((JArray)m["services"]).RemoveAt(3));
        Assert.Equal(new[] { "init: False", "callback: False" }, new[] { Rig.Next(got), Rig.Next(got) });
        mouse.releaseLd2();
        mouse = Start(got, m => m["services"][3]["characteristics"] = new JArray(m["services"][3]["characteristics"].Take(2)));
        Assert.Equal(new[] { "init: False", "callback: False" }, new[] { Rig.Next(got), Rig.Next(got) });
        mouse.releaseLd2();
    }

    [Fact]
    public void QueriesCpiAndLotAuthReachTheMouseAndItsRepliesComeBack()
    {
        var got = new BlockingCollection<string>();
        // The seventh reply's first text becomes {""}, which the test later expects never to be
        // passed on as info.
        var mouse = Start(got, m => m["replies"][6]["then"][0]["text"] = "{\"\"}");
        Assert.Equal("init: True", Rig.Next(got));
        Rig.Next(got);
        mouse.getDeviceInfo();
        mouse.setCPI("1600");
        mouse.lotBusinessAuth();
        var expected = new[] { "info: {\"SN\":\"VM2024060100017\"}", "info: {\"battery_power\":\"86\"}", "info: {\"CPI\":\"1600\"}", "info: {\"brand\":\"VM\"}", "info: {\"MAC\":\"C8478C102041\"}", "info: {\"version\":\"v1.3\"}", "lot: True" };
        Assert.True(Rig.WaitFor(() => expected.All(got.Contains)));
        Assert.DoesNotContain("info: {\"\"}", got);
        string writes = Rig.Writes();
        foreach (var cmd in new[] { "get_SN", "get_battery_power", "get_CPI", "get_brand", "get_MAC", "get_version" })
            Assert.Contains(Hex("{\"cmd\":\"" + cmd + "\"}"), writes);
        Assert.Contains(Hex("{\"cmd\":\"set_config\",\"set_CPI\":\"1600\"}"), writes);
        Assert.Contains(Hex("FGS_MSG_TYPE_START_FGS_REQ"), writes);
        mouse.releaseLd2();
    }

    static string Hex(string text) => BitConverter.ToString(System.Text.Encoding.UTF8.GetBytes(text)).Replace("-", "");

    [Fact]
    public void AiChannelDispatchesBySizeUntilReleased()
    {
        var got = new BlockingCollection<string>();
        // The added frame is 16 bytes (32 hex digits) on the first frame's characteristic, played
        // 2000 ms later. A 128-byte data event is expected first, then this one as a 16-byte cmd
        // event.
        var mouse = Start(got, m => ((JArray)m["frames"]).Add(new JObject { ["hex"] = "0A67FF18BC3200040101C045028A0FA5", ["uuid"] = m["frames"][0]["uuid"], ["afterMs"] = 2000 }));
        Assert.Equal("init: True", Rig.Next(got));
        Rig.Next(got);
        Assert.Equal("data: 128", Rig.Next(got));
        Assert.Equal("cmd: 16", Rig.Next(got));
        mouse.releaseLd2();
        // Once released, no event may arrive within 3 s, even though frames could still be played.
        Assert.Null(Rig.Next(got, 3000));
        Assert.Equal("Message", mouse.getMsg());
    }
}
