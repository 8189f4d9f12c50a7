/*
 * Runs whole USB sessions the way the host does and checks what comes out of the callbacks. Start
 * scans the given hardware, drains the shared Cmd and Data collections, sets the command and data
 * callbacks and clears the write log before initAIUSB, so each test sees only its own session.
 * Release ends the session and restarts the timer that releaseAIUSB stops. Tests read commands,
 * base64 voice batches measured by Bytes, and getDeviceInfoUSB output, and the last test runs
 * Host.exe against a dongle file.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using elecUSBMouse;
using Xunit;

public class UsbSessionTests
{
    static readonly Type M = typeof(MOUSEUSB);
    /// <summary>
    /// Shared by every test in the class and never recreated, which is why Start drains them.
    /// </summary>
    static readonly BlockingCollection<string> Cmd = new BlockingCollection<string>(), Data = new BlockingCollection<string>();

    /// <summary>The host's session start on the given hardware: callbacks set, initAIUSB.</summary>
    static string Start(string hardware)
    {
        var m = new MOUSEUSB();
        m.setUSBCMDTestCallback(Rig.Input(null)).Wait();
        UsbTests.Scan(hardware);
        // || skips the second take when the first succeeds, so the loop repeats until neither
        // collection gives an item.
        while (Cmd.TryTake(out _) || Data.TryTake(out _)) { }
        m.setUSBCMDCallback(Rig.Input(Cmd)).Wait();
        m.setUSBDATACallback(Rig.Input(Data)).Wait();
        System.IO.File.Delete(Rig.WritesFile);
        return (string)m.initAIUSB(Rig.Input(null)).Result;
    }

    /// <summary>releaseAIUSB as the host calls it; the timer it stops is started again for the tests that follow.</summary>
    internal static void Release()
    {
        var got = new BlockingCollection<string>();
        Assert.Equal("success", new MOUSEUSB().releaseAIUSB(Rig.Input(got)).Result);
        // releaseAIUSB answers both through its task and through the callback, and both must say
        // success.
        Assert.Equal("success", Rig.Next(got));
        ((System.Timers.Timer)Rig.Get(M, "aTimer")).Start();
    }

    /// <summary>
    /// Decoded length of a base64 batch, or -1 when Rig.Next gave null.
    /// </summary>
    static int Bytes(string base64) => base64 == null ? -1 : Convert.FromBase64String(base64).Length;

    static string Info()
    {
        var got = new BlockingCollection<string>();
        new MOUSEUSB().getDeviceInfoUSB(Rig.Input(got)).Wait();
        // The task is awaited first, then Concat reads whatever replies the callback left in the
        // collection.
        return string.Concat(got);
    }

    [Fact]
    public void SessionGivesCommandsAdpcmVoiceAndInfo()
    {
        Assert.Equal("success", Start(Rig.Fixture("usb-b008.json")));
        // A start command, one voice batch of 4960 bytes, then a stop command, in that order.
        Assert.Equal("0A67FF18BC3100040101C045028A0FA5", Rig.Next(Cmd));
        Assert.Equal(4960, Bytes(Rig.Next(Data)));
        Assert.Equal("0A67FF18BC3200040101C045028A0FA5", Rig.Next(Cmd));
        string info = Info();
        foreach (var s in new[] { "{\"battery_power\":\"90\"}", "{\"brand\":\"M5\"}", "{\"CPI\":\"1200\"}", "{\"MAC\":\"A1B2C3D4E5F6\"}", "{\"version\":\"v2.3\"}" })
            Assert.Contains(s, info);
        // The session keeps querying the mouse, so these two query prefixes must appear in the
        // writes.
        Assert.True(Rig.WaitFor(() => Rig.Writes().Contains(Hex("{\"cmd\":\"get_MA")) && Rig.Writes().Contains(Hex("{\"cmd\":\"get_ve"))), "refresh queries");
        // The reader threads are taken before release so the test can wait for both to end.
        var readers = new[] { (Thread)Rig.Get(M, "tXfers"), (Thread)Rig.Get(M, "tXfersInfo") };
        Release();
        Assert.True(Rig.WaitFor(() => readers.All(t => !t.IsAlive)));
        // After release the info still holds the MAC read during the session.
        Assert.Contains("{\"MAC\":\"A1B2C3D4E5F6\"}", Info());
    }

    static string Hex(string text) => BitConverter.ToString(Encoding.UTF8.GetBytes(text)).Replace("-", "");

    [Fact]
    public void NoMouseFailsBothStarts()
    {
        Assert.Equal("fail", Start("{}"));
        // The power start also fails on the same empty scan.
        Assert.Equal("fail", new MOUSEUSB().initAIUSB_power());
    }

    [Fact]
    public void SbcVoiceComesInBatchesOfFourFrames()
    {
        Assert.Equal("success", Start(Rig.Fixture("usb-8601.json")));
        // Two batches of 1024 bytes, then nothing within 500 ms.
        Assert.Equal(1024, Bytes(Rig.Next(Data)));
        Assert.Equal(1024, Bytes(Rig.Next(Data)));
        Assert.Null(Rig.Next(Data, 500));
        Release();
    }

    [Fact]
    public void MicrophoneRecordsBetweenStartAndStopButtons()
    {
        // Reset so recording starts from off.
        Rig.Set(M, "isstart_record", false);
        Assert.Equal("success", Start(Rig.Fixture("usb-b008-mic.json")));
        Assert.Equal("0A67FF18BC3100040101C045028A0FA5", Rig.Next(Cmd));
        Assert.Equal(6400, Bytes(Rig.Next(Data)));
        Assert.Equal("0A67FF18BC3200040101C045028A0FA5", Rig.Next(Cmd));
        while (Data.TryTake(out _)) { }
        int late = 0;                               // at most the buffer and the batch on their way at the stop
        while (Rig.Next(Data, 700) != null) late++;
        Assert.True(late <= 2, late + " batches after the stop button");
        Release();
    }

    [Fact]
    public void SlowReceiverGetsOneBatchAtATimeAndReleaseStopsTheMicrophone()
    {
        Rig.Set(M, "isstart_record", false);
        System.IO.File.WriteAllBytes(System.IO.Path.Combine(Rig.Dir, "silence.pcm"), new byte[96000]);   // 3 s
        var hardware = Newtonsoft.Json.Linq.JObject.Parse(Rig.Fixture("usb-b008-mic.json"));
        ((Newtonsoft.Json.Linq.JArray)hardware["usb"][0]["frames"]).RemoveAt(1);      // the start button only
        hardware["audio"][0]["file"] = "silence.pcm";
        Assert.Equal("success", Start(hardware.ToString()));
        int busy = 0, most = 0, batches = 0, heard = 0;
        dynamic slow = Rig.Input(null);
        // The slow callback takes 500 ms per batch and counts how many calls run at once; most
        // staying at 1 means the next batch waits until the last one is handled.
        slow.callback = (Func<object, Task<object>>)(v =>
        {
            most = Math.Max(most, Interlocked.Increment(ref busy));
            Interlocked.Increment(ref batches);
            return Task.Delay(500).ContinueWith(t => { Interlocked.Decrement(ref busy); return (object)null; });
        });
        new MOUSEUSB().setUSBDATACallback(slow).Wait();
        Assert.True(Rig.WaitFor(() => batches >= 2));
        Assert.Equal(1, most);

        // dataGetInfo hears the raw buffers, and heard is reset after Release so only later
        // buffers count.
        MOUSEUSB.CallbackRecorder count = b => heard++;
        MOUSEUSB.dataGetInfo += count;
        Release();
        heard = 0;                                  // at most the buffer on its way at the release
        // WaitFor with 700 ms must come back false, meaning heard stayed at 1 or less.
        Assert.False(Rig.WaitFor(() => heard > 1, 700), heard + " buffers after the release");
        MOUSEUSB.dataGetInfo -= count;
    }

    [Fact]
    public void SignInLandsTheTokenFromTheMouse()
    {
        MOUSEUSB.stb_app_deinit();                 // the SDK is one per process: other tests' mice signed in before
        // Cleared so this session starts the sign-in.
        Rig.Set(M, "start_gettoken", false);
        Assert.Equal("success", Start(Rig.Fixture("usb-8602.json")));
        Assert.True(Rig.WaitFor(() => (string)Rig.Get(M, "hs_token_str") == "a1b2c3d4e5f6"));
        // The token is handed on inside HS_URLPARAM.
        Assert.Contains("{\"HS_URLPARAM\":\"appid=YOUR_APP_ID&token=a1b2c3d4e5f6\"}", Info());
        Release();
    }

    [Fact]
    public void DongleConnectsReportsTogglesTheMicAndLeaves()
    {
        // Host.exe usb 10 with an empty hardware list, a dongle file and its own write log.
        var host = new ProcessStartInfo("mono", "Host.exe usb 10") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
        host.EnvironmentVariables["STANDIN_HARDWARE"] = "hardware/empty.json";
        host.EnvironmentVariables["STANDIN_DONGLE"] = "hardware/dongle.txt";
        host.EnvironmentVariables["STANDIN_WRITES"] = Rig.Dir + "/dongle-writes.txt";
        string output = Process.Start(host).StandardOutput.ReadToEnd();
        int success = output.IndexOf("setUSBCMDTestCallback: connected_success"), fail = output.IndexOf("setUSBCMDTestCallback: connected_fail");
        // Both connection events must appear, with the success first.
        Assert.True(success >= 0 && fail > success, output);
        foreach (var s in new[] { "{\"MAC\":\"123455000000\"}", "{\"CPI\":\"1600\"}", "{\"CPI_list\":\"800,1600,2400,\"}", "setUSBCMDCallback: 0A67FF18BC3100040101C045028A0FA5" })
            Assert.Contains(s, output);
        // The whole write log must be this one line.
        Assert.Equal("5A3C-0001-DONGLE 01\n", System.IO.File.ReadAllText(Rig.Dir + "/dongle-writes.txt"));
    }
}
