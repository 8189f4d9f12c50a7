/*
 * Covers the scanning, connection watching, saved config, auto-run and secret handling of
 * MOUSEUSB. Mouse builds a hardware JSON with one HID path per interface, numbered by position.
 * Scan loads that JSON, clears the device handles and type flags and calls InitializeUSB, so each
 * scan starts from no mouse. Handle reads back the last &-part of a chosen handle's path. The
 * remaining tests call the save, load and encryption methods and check the fields and write log
 * they change.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CyUSB;
using elecUSBMouse;
using Xunit;

public class UsbTests
{
    static readonly Type M = typeof(MOUSEUSB);

    /// <summary>A hardware file holding one mouse with the given HID interfaces (path parts).</summary>
    internal static string Mouse(string vid, string pid, params string[] interfaces) =>
        "{\"usb\":[" + string.Join(",", interfaces.Select((i, n) =>
            $"{{\"vid\":\"{vid}\",\"pid\":\"{pid}\",\"path\":\"\\\\\\\\?\\\\hid#vid_{vid.ToLower()}&pid_{pid.ToLower()}&{i}#7&2f1e{n}&0&000{n}#{{4d1e55b2}}\"}}")) + "]}";

    [Fact]
    public void ConnectionWatchFollowsTheMouse()
    {
        Rig.Hardware("{}");
        var got = new BlockingCollection<string>();
        Assert.Equal("success", new MOUSEUSB().setUSBCMDTestCallback(Rig.Input(got)).Result);
        // With no mouse present, no connection success may be reported within 7 s.
        Assert.False(Rig.WaitFor(() => got.Contains("connected_success"), 7000));
        while (got.TryTake(out _)) { }              // the mouse an earlier test left may be reported gone

        Rig.Hardware(Rig.Fixture("usb-b008.json"));
        // Each hardware change must produce the next event: a success for each family, and a fail
        // whenever the list empties.
        Assert.Equal("connected_success", Rig.Next(got));
        Rig.Hardware("{}");
        Assert.Equal("connected_fail", Rig.Next(got));
        Rig.Hardware(Mouse("6675", "8601", "mi_03", "mi_04"));
        Assert.Equal("connected_success", Rig.Next(got));
        Rig.Hardware("{}");
        Assert.Equal("connected_fail", Rig.Next(got));
        Rig.Hardware(Mouse("1EA7", "0064", "col01"));
        Assert.Equal("connected_success", Rig.Next(got));
    }

    internal static void Scan(string hardware)
    {
        Rig.Hardware(hardware);
        // Handles are nulled and type_mouse, hs_type and initusb are reset, so InitializeUSB
        // chooses from this hardware alone.
        foreach (var f in new[] { "myHidDevice", "myHidDeviceInfo", "myHidDeviceback" }) Rig.Set(M, f, null);
        Rig.Set(M, "type_mouse", -1);
        Rig.Set(M, "hs_type", false);
        Rig.Set(M, "initusb", false);
        Rig.Call(M, "InitializeUSB");
    }

    /// <summary>
    /// Splits the path at # and takes the last &amp;-piece of the second part, such as col05 for
    /// ...&amp;mi_00&amp;col05#...; null when the handle is null.
    /// </summary>
    static string Handle(string field) => ((CyHidDevice)Rig.Get(M, field))?.Path.Split('#')[1].Split('&').Last();

    [Fact]
    public void ScanPicksTheInterfacesAndTypeOfEachFamily()
    {
        Scan(Mouse("10D6", "B008", "mi_00&col03", "mi_00&col05"));
        Assert.Equal(("col03", "col05", "col05", 2), (Handle("myHidDevice"), Handle("myHidDeviceInfo"), Handle("myHidDeviceback"), (int)Rig.Get(M, "type_mouse")));
        Rig.Call(M, "InitializeUSB");               // a rescan of the same lists keeps the handles open
        Assert.True(new MOUSEUSB().SendUSBData(new byte[1], 1));
        Scan(Mouse("6675", "8601", "mi_03", "mi_04"));
        Assert.Equal(("mi_03", "mi_04", "mi_04", 1), (Handle("myHidDevice"), Handle("myHidDeviceInfo"), Handle("myHidDeviceback"), (int)Rig.Get(M, "type_mouse")));
        Scan(Mouse("1EA7", "0066", "col01", "col02"));
        Assert.Equal(("col02", 3), (Handle("myHidDevice"), (int)Rig.Get(M, "type_mouse")));
        Scan(Mouse("3554", "FC03", "mi_02&col06"));
        Assert.Equal(("col06", 4), (Handle("myHidDevice"), (int)Rig.Get(M, "type_mouse")));
        Scan(Mouse("0D8C", "0312", "mi_03"));
        Assert.Equal(("mi_03", 7), (Handle("myHidDevice"), (int)Rig.Get(M, "type_mouse")));
        // A B008 mouse without the expected collections gets no command handle; type_mouse is set
        // back to -1 afterwards so later tests start with no type.
        Scan(Mouse("10D6", "B008", "mi_00&col04"));
        Assert.Null(Rig.Get(M, "myHidDevice"));
        Rig.Set(M, "type_mouse", -1);
    }

    [Fact]
    public void MouseIniKeepsTheInfoForTheNextStart()
    {
        // The ini is deleted first, so the load can only read what saveMouseConfig writes.
        string ini = (string)Rig.Get(M, "filename_config");
        File.Delete(ini);
        var info = new[] { ("info_mac_str", "A1B2C3D4E5F6"), ("info_bat_str", "77"), ("info_brand_str", "V8"), ("info_cpi_str", "1600"), ("info_cpilist_str", "800,1600,") };
        foreach (var (field, value) in info) Rig.Set(M, field, value);
        Rig.Call(M, "saveMouseConfig");
        // Cleared between save and load, so equal values prove that they came from the file.
        foreach (var (field, _) in info) Rig.Set(M, field, "");
        Rig.Call(M, "getMouseconfig");
        foreach (var (field, value) in info) Assert.Equal(value, Rig.Get(M, field));
    }

    [Fact]
    public void AutoRunIsSetQueriedAndCleared()
    {
        SystemHelper.SetAutoRun("/opt/aimouse/app", "AIMouseTest", true);
        Assert.True(SystemHelper.IsAutoRun("/opt/aimouse/app", "AIMouseTest"));
        // Path and name are matched together: the same name under another path does not count as
        // auto-run.
        Assert.False(SystemHelper.IsAutoRun("/opt/other/app", "AIMouseTest"));
        SystemHelper.SetAutoRun("/opt/aimouse/app", "AIMouseTest", false);
        Assert.False(SystemHelper.IsAutoRun("/opt/aimouse/app", "AIMouseTest"));
        // A blank name throws a plain Exception with this message.
        Assert.Equal("应用程序路径或名称为空！", Assert.Throws<Exception>(() => SystemHelper.SetAutoRun("/opt/aimouse/app", " ", true)).Message);
    }

    [Fact]
    public void DecryptedSecretIsHandedToTheMouse()
    {
        Scan(Rig.Fixture("usb-b008.json"));
        // A 30-character secret with a 16-byte key and IV.
        string secret = "Q7s5M7e1F1z8W0j9F3v9U6r2Z1l1G0", key = "0123456789abcdef", iv = "fedcba9876543210";
        var mouse = new MOUSEUSB();
        mouse.EncryptionCBC(secret, key, iv);
        // EncryptionCBC leaves its result in rs_password_str, the input that DecryptionCBC takes.
        string sealed_ = (string)Rig.Get(M, "rs_password_str");
        File.Delete(Rig.WritesFile);
        // A wrong key throws, and nothing is written to the mouse.
        Assert.ThrowsAny<CryptographicException>(() => mouse.DecryptionCBC(sealed_, "0123456789abcdeX", iv));
        Assert.Equal("", Rig.Writes());
        mouse.DecryptionCBC(sealed_, key, iv);
        // Writes on the col05 interface are decoded, each skipping its first byte and taking 17
        // bytes, and joined; the secret is then looked for in two pieces.
        string sent = Encoding.UTF8.GetString(Rig.Writes().Split('\n').Where(l => l.Contains("col05"))
            .SelectMany(l => Standin.Hardware.Bytes(new Newtonsoft.Json.Linq.JObject { ["hex"] = l.Split(' ')[1] }).Skip(1).Take(17)).ToArray());
        Assert.Contains("-$${\"cmd\":\"set_config\",\"set_deviceSecret\":\"" + secret.Substring(0, 6), sent);
        Assert.Contains(secret.Substring(8, 15), sent);
        Assert.Equal(secret, Rig.Get(M, "deviceSecret_str"));

        // Only a 30-character secret is taken; the mouse's own secret is checked by character.
        mouse.EncryptionCBC(secret + "AB", key, iv);
        File.Delete(Rig.WritesFile);
        mouse.DecryptionCBC((string)Rig.Get(M, "rs_password_str"), key, iv);
        Assert.Equal("", Rig.Writes());
        // deviceSecret_str keeps the value that check_secret accepted, so the two rejected calls
        // after it do not overwrite it.
        Assert.True(mouse.check_secret("09AZaz~" + (char)300));
        Assert.False(mouse.check_secret("0123/"));
        Assert.False(mouse.check_secret("0123" + (char)301));
        Assert.Equal("09AZaz~" + (char)300, Rig.Get(M, "deviceSecret_str"));
    }
}
