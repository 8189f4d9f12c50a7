// Test rig: one hardware file and one writes file per test run (the stand-ins' settings), the
// host's callback shape, and access to the bridges' static state.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

static class Rig
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "aimouse-tests-" + Process.GetCurrentProcess().Id);
    public static readonly string HardwareFile = Path.Combine(Dir, "live.json");
    public static readonly string WritesFile = Path.Combine(Dir, "writes.txt");

    static Rig()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(HardwareFile, "{}");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hardware", "tone.pcm"), Path.Combine(Dir, "tone.pcm"), true);   // the audio the hardware files name
        Environment.SetEnvironmentVariable("STANDIN_HARDWARE", HardwareFile);
        Environment.SetEnvironmentVariable("STANDIN_WRITES", WritesFile);
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        CloudUrl = "http://127.0.0.1:" + ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        foreach (var (name, value) in new[] { ("RS_API_URL", CloudUrl), ("IOT_API_URL", CloudUrl), ("IOT_AUTH_URL", CloudUrl + "/auth"), ("RS_SECRET", "rs-secret-16byte"), ("RS_NONCE", "rs-nonce-16bytes") })
            Environment.SetEnvironmentVariable(name, value);
        // MOUSEUSB reads these once, when it is first touched, which may come before this rig
        elecUSBMouse.MOUSEUSB.rs_api_url = CloudUrl;
        Set(typeof(elecUSBMouse.MOUSEUSB), "rs_secret_str", "rs-secret-16byte");
        Set(typeof(elecUSBMouse.MOUSEUSB), "rs_nonce_str", "rs-nonce-16bytes");
        // The USB bridge loads mouse.ini at its first start: an earlier run's would answer for the mouse.
        File.Delete((string)Get(typeof(elecUSBMouse.MOUSEUSB), "filename_config"));
    }

    public static readonly string CloudUrl;
    static Process cloud;

    /// <summary>Starts the cloud stand-in (stubs/IotServer) at CloudUrl, or stops it.</summary>
    public static void Cloud(bool on)
    {
        if (on && cloud == null)
        {
            cloud = Process.Start(new ProcessStartInfo("mono", "IotServer.exe " + CloudUrl.Split(':')[2]) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Cloud(false);
            cloud.StandardOutput.ReadLine();
        }
        else if (!on && cloud != null)
        {
            cloud.Kill();
            cloud.WaitForExit();
            cloud = null;
        }
    }

    /// <summary>Puts the hardware described by the JSON in place and waits for the stand-ins to see it.</summary>
    public static void Hardware(string json)
    {
        var seen = new ManualResetEventSlim();
        Action changed = () => seen.Set();
        Standin.Hardware.Changed += changed;
        File.WriteAllText(HardwareFile, json);
        seen.Wait(10000);
        Standin.Hardware.Changed -= changed;
    }

    /// <summary>A hardware file from stubs/hardware.</summary>
    public static string Fixture(string name) => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hardware", name));

    public static string Writes() => File.Exists(WritesFile) ? File.ReadAllText(WritesFile) : "";

    /// <summary>Edge.js's input: an ExpandoObject whose callback collects what it is given.</summary>
    public static dynamic Input(BlockingCollection<string> got, object value = null)
    {
        dynamic input = new ExpandoObject();
        input.value = value;
        input.callback = (Func<object, Task<object>>)(v => { got?.Add(v?.ToString()); return Task.FromResult<object>(null); });
        return input;
    }

    /// <summary>The next value handed to the callback within the time, or null.</summary>
    public static string Next(BlockingCollection<string> got, int ms = 10000) => got.TryTake(out string v, ms) ? v : null;

    public static bool WaitFor(Func<bool> condition, int ms = 10000)
    {
        var clock = Stopwatch.StartNew();
        while (!condition()) { if (clock.ElapsedMilliseconds > ms) return false; Thread.Sleep(50); }
        return true;
    }

    const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    public static object Get(Type type, string field) => type.GetField(field, Any).GetValue(null);
    public static void Set(Type type, string field, object value) => type.GetField(field, Any).SetValue(null, value);
    public static object Call(Type type, string method, object target = null, params object[] args) => type.GetMethod(method, Any).Invoke(target, args);
}
