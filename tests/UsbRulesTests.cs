/*
 * Checks how MOUSEUSB turns reports from each mouse family into commands and info fields, and how
 * it splits outgoing data into reports. WithFrames queues reports on one interface of a hardware
 * file made by UsbTests.Mouse. FirstCommand scans that hardware, starts a normal or power session
 * with a command collector, takes the first command and releases, which leaves the class ready for
 * the next call. The info tests poll the static info_* fields. Sent and setDeviceSecretUSB are
 * checked through the write log.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using elecUSBMouse;
using Newtonsoft.Json.Linq;
using Xunit;

public class UsbRulesTests
{
    static readonly Type M = typeof(MOUSEUSB);

    /// <summary>The first mouse of the hardware made by UsbTests.Mouse, with frames on interface n.</summary>
    static string WithFrames(string hardware, int n, params string[] hex)
    {
        var json = JObject.Parse(hardware);
        // afterMs is 300 for the first report and 50 for each later one, so a message split over
        // several reports arrives in order.
        json["usb"][n]["frames"] = new JArray(hex.Select((h, i) => new JObject { ["hex"] = h, ["afterMs"] = i == 0 ? 300 : 50 }));
        return json.ToString();
    }

    static string FirstCommand(string hardware, bool power = false)
    {
        var cmd = new BlockingCollection<string>();
        var m = new MOUSEUSB();
        m.setUSBCMDTestCallback(Rig.Input(null)).Wait();
        UsbTests.Scan(hardware);
        m.setUSBCMDCallback(Rig.Input(cmd)).Wait();
        // The power start returns its result directly, while initAIUSB answers through a task.
        Assert.Equal("success", power ? m.initAIUSB_power() : (string)m.initAIUSB(Rig.Input(null)).Result);
        // Rig.Next can give null when no command comes, which the last case of the next test
        // relies on.
        string first = Rig.Next(cmd);
        if (power) m.releaseAIUSB_power(); else UsbSessionTests.Release();
        return first;
    }

    /// <summary>
    /// The first two families give the same first command and the power start gives another. For
    /// the 6675:8601 type, with needmic set and a MAC known, a command is passed on only when the
    /// report carries that MAC after it; otherwise none comes.
    /// </summary>
    [Fact]
    public void ReportsMapToCommandsPerMouseType()
    {
        Assert.Equal("0A67FF18BC4200040101C045028A0FA5", FirstCommand(WithFrames(UsbTests.Mouse("10D6", "B008", "mi_00&col03", "mi_00&col05"), 0, "05FFF1FEC09F0103EF")));
        Assert.Equal("0A67FF18BC4200040101C045028A0FA5", FirstCommand(WithFrames(UsbTests.Mouse("1EA7", "0064", "col01"), 0, "01B5200443")));
        Assert.Equal("0A67FF18BC3100040101C045028A0FA5", FirstCommand(WithFrames(UsbTests.Mouse("0D8C", "0312", "mi_03"), 0, "0100EFAA07"), true));
        Rig.Set(M, "info_mac_str", "A1B2C3D4E5F6");
        Rig.Set(M, "needmic", true);
        string type1 = UsbTests.Mouse("6675", "8601", "mi_03", "mi_04");
        Assert.StartsWith("0A67FF18BC3100040101C045028A0FA5A1B2C3D4E5F6", FirstCommand(WithFrames(type1, 0, "010AFF18BC3100040101C045028A0FA5A1B2C3D4E5F6"), true));
        Assert.Null(FirstCommand(WithFrames(type1, 0, "010AFF18BC3100040101C045028A0FA5"), true));
    }

    [Fact]
    public void InfoJsonIsReassembledAcrossReports()
    {
        // Cleared first so the 77 read below must come from this session.
        Rig.Set(M, "info_bat_str", "");
        var m = new MOUSEUSB();
        m.setUSBCMDTestCallback(Rig.Input(null)).Wait();
        // The JSON is split over two reports on interface 1, each behind the same 0512 prefix, and
        // must be joined before it is parsed.
        UsbTests.Scan(WithFrames(UsbTests.Mouse("10D6", "B008", "mi_00&col03", "mi_00&col05"), 1,
            "0512" + Hex("{\"battery_power\":\""), "0512" + Hex("77\",\"brand\":\"K9\"}")));
        Assert.Equal("success", m.initAIUSB(Rig.Input(null)).Result);
        Assert.True(Rig.WaitFor(() => (string)Rig.Get(M, "info_brand_str") == "K9"));
        Assert.Equal("77", Rig.Get(M, "info_bat_str"));
        UsbSessionTests.Release();
    }

    [Fact]
    public void LongRepliesAndKeyLettersInValuesLeaveTheInfoReaderRunning()
    {
        // Chunks hex-encodes each text behind a prefix for the family, one report per text.
        string[] Chunks(string head, params string[] texts) => texts.Select(t => head + Hex(t)).ToArray();
        // a is 19 letters, and start (the opening of {"x":" followed by 13 letters) is also 19, so
        // longHs builds one JSON value of 19 + 190 + 3 = 212 bytes.
        string a = new string('a', 19), start = "{\"x\":\"" + new string('a', 13);
        var longHs = new[] { start }.Concat(Enumerable.Repeat(a, 10)).Concat(new[] { "a\"}" }).ToArray();   // 11 reports of 19 bytes
        var mice = new[]
        {
            (UsbTests.Mouse("10D6", "B008", "mi_00&col03", "mi_00&col05"), Chunks("0512", start + a + a + "aaa", a + a + a + "aaa", a + a + a + "aaa", a + a + a + "aaa", "a\"}", "{\"note\":\"SNOW\"}", "{\"brand\":\"K4\"}"), "K4"),
            (UsbTests.Mouse("6675", "8602", "mi_00&col03", "mi_00&col05"), Chunks("0512", longHs.Concat(new[] { "{\"brand\":\"K5\"}" }).ToArray()), "K5"),
            (UsbTests.Mouse("6675", "8601", "mi_03", "mi_04"), Chunks("00", new[] { a + a + a + "aaaaaaaaaaaaa", a + a + a + "aaaaaaaaaaaaa", a + a + a + "aaaaaaaaaaaaa" }.Concat(longHs).Concat(new[] { "{\"brand\":\"K6\"}" }).ToArray()), "K6"),
        };
        foreach (var (mouse, reports, brand) in mice)
        {
            var hardware = JObject.Parse(WithFrames(mouse, 1, reports));
            hardware["usb"][1]["reportLength"] = 80;    // room for the sign-in SDK's full 70-byte reports
            var m = new MOUSEUSB();
            m.setUSBCMDTestCallback(Rig.Input(null)).Wait();
            UsbTests.Scan(hardware.ToString());
            Assert.Equal("success", m.initAIUSB(Rig.Input(null)).Result);
            // Each mouse must reach its own brand, and the brand is passed as the message so a
            // failing family is named.
            Assert.True(Rig.WaitFor(() => (string)Rig.Get(M, "info_brand_str") == brand), brand);
            UsbSessionTests.Release();
        }
    }

    [Fact]
    public void CommandInterfaceInfoReportsReadAsTheInfoInterfaceReadsThem()
    {
        // MAC cleared so the wait proves this session set it.
        Rig.Set(M, "info_mac_str", "");
        var m = new MOUSEUSB();
        m.setUSBCMDTestCallback(Rig.Input(null)).Wait();
        // Two reports on the command interface carry the info, and the same fields must be set as
        // if the info interface had read them.
        UsbTests.Scan(WithFrames(UsbTests.Mouse("10D6", "B008", "mi_00&col03", "mi_00&col05"), 0,
            "05FFF1FEC09C0603020200005A", "05FFF1FEC02210" + "0000" + Hex("V8") + "0000" + "00000000" + "0A0B0C0D0E22"));
        Assert.Equal("success", m.initAIUSB(Rig.Input(null)).Result);
        Assert.True(Rig.WaitFor(() => (string)Rig.Get(M, "info_mac_str") == "0A0B0C0D0E22"));
        Assert.Equal(new object[] { "V8", "v2.3", "1200", "90" }, new[] { "info_brand_str", "info_version_str", "info_cpi_str", "info_bat_str" }.Select(f => Rig.Get(M, f)));
        UsbSessionTests.Release();
    }

    static string Hex(string text) => BitConverter.ToString(Encoding.UTF8.GetBytes(text)).Replace("-", "");

    /// <summary>
    /// Sends payload bytes counting up from 0x41 ('A'), requires the full count to be reported as
    /// sent, and answers the first 40 hex digits (20 bytes) of each write.
    /// </summary>
    static string[] Sent(int payload)
    {
        System.IO.File.Delete(Rig.WritesFile);
        byte[] data = Enumerable.Range(0x41, payload).Select(b => (byte)b).ToArray();
        Assert.Equal(payload, new MOUSEUSB().STB_SendDataToDevice(data, (uint)payload));
        return Rig.Writes().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(' ')[1].Substring(0, 40)).ToArray();
    }

    [Fact]
    public void SdkDataIsFramedInto05Reports()
    {
        UsbTests.Scan(Rig.Fixture("usb-b008.json"));
        System.IO.File.Delete(Rig.WritesFile);
        // A 5-byte buffer given with a count of 4 is refused with -1, and nothing is written.
        Assert.Equal(-1, new MOUSEUSB().STB_SendDataToDevice(new byte[5], 4));
        Assert.Equal("", Rig.Writes());
        // Eight bytes go out in a single report, padded with zeros.
        Assert.Equal(new[] { "052D2424" + Hex("ABCDEFGH") + "24242D0000000000" }, Sent(8));
        System.IO.File.Delete(Rig.WritesFile);
        string secret = "e39014c2440ed0659f8aa8c9971634a3";
        new MOUSEUSB().setDeviceSecretUSB(secret);
        string[] reports = Rig.Writes().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(5, reports.Length);
        // Each report carries 17 payload bytes after its first byte (hex digits 2 to 35). The
        // framed set_config message is 80 bytes with a 32-character secret, so it needs 5 reports,
        // and the joined payloads, stripped of zero padding, must equal it.
        Assert.Equal(Hex("-$${\"cmd\":\"set_config\",\"set_deviceSecret\":\"" + secret + "\"}$$-"), string.Concat(reports.Select(l => l.Split(' ')[1].Substring(2, 34))).TrimEnd('0'));
    }

    [Fact]
    public void DongleSerialBecomesTheMac()
    {
        // With by_type 0, a deviceSN message sets info_mac_str from the serial: six of its
        // characters followed by six zeros.
        Rig.Set(M, "by_type", 0);
        MOUSEUSB.onBymessagecall("d", "{\"type\":\"deviceSN\",\"sn\":\"AB12345678XY\"}");
        Assert.Equal("123456000000", Rig.Get(M, "info_mac_str"));
    }
}
