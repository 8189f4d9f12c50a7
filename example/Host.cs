// The host's part: Edge.js creates a new instance for each bound method and calls
// Task<object> M(dynamic input) with an ExpandoObject whose callback prints "<method>: <value>".
using System;
using System.Dynamic;
using System.Threading;
using System.Threading.Tasks;
using elecUSBMouse;

/// <summary>
/// Each subcommand runs one library's calls in a fixed order and prints every result and callback
/// value, so the console output is the whole record of a run. Main returns 1 only for an unknown or
/// missing command.
/// </summary>
static class Host
{
    /// <summary>
    /// The optional seen hook lets a caller react to a callback value, such as a wait handle
    /// watching for a connection. The callback always returns an already completed task with null,
    /// so a bridge that awaits it goes on at once.
    /// </summary>
    static dynamic Input(string method, object value = null, Action<object> seen = null)
    {
        dynamic input = new ExpandoObject();
        input.value = value;
        input.callback = (Func<object, Task<object>>)(v => { Console.WriteLine(method + ": " + v); seen?.Invoke(v); return Task.FromResult<object>(null); });
        return input;
    }

    /// <summary>
    /// Reading Result blocks until the bridge's task ends, so calls run strictly one after another.
    /// A faulted task throws an AggregateException here, which ends the run.
    /// </summary>
    static void Call(string method, Task<object> call) => Console.WriteLine(method + " returned: " + call.Result);

    static int Main(string[] args)
    {
        // With no arguments the command is the empty string, which falls to the usage line.
        string command = args.Length > 0 ? args[0] : "";
        // Missing or non-numeric seconds give 5, so "usb abc" waits 5 s. For monitor and autorun,
        // args[1] is parsed here too but seconds is not used.
        int seconds = args.Length > 1 && int.TryParse(args[1], out int s) ? s : 5;
        switch (command)
        {
            case "usb": Usb(seconds); break;
            case "ble": Ble(seconds, args); break;
            case "aimouse": AiMouse(seconds); break;
            case "monitor": Monitor(args); break;
            case "autorun": Autorun(args); break;
            default:
                Console.WriteLine("usage: Host.exe usb [seconds] | ble [seconds] [dpi] | aimouse | monitor [brightness] [colour] | autorun <path> <name> on|off|query");
                return 1;
        }
        return 0;
    }

    static void Usb(int seconds)
    {
        var connected = new ManualResetEventSlim();
        // The USB sequence goes on only after the test callback reports connected_success within
        // seconds × 1000 ms. Otherwise Usb returns before any other call is made.
        Call("setUSBCMDTestCallback", new MOUSEUSB().setUSBCMDTestCallback(Input("setUSBCMDTestCallback", null, v => { if ((string)v == "connected_success") connected.Set(); })));
        if (!connected.Wait(seconds * 1000))
            return;
        Call("setUSBCMDCallback", new MOUSEUSB().setUSBCMDCallback(Input("setUSBCMDCallback")));
        Call("setUSBDATACallback", new MOUSEUSB().setUSBDATACallback(Input("setUSBDATACallback")));
        Call("initAIUSB", new MOUSEUSB().initAIUSB(Input("initAIUSB")));
        Call("getDeviceInfoUSB", new MOUSEUSB().getDeviceInfoUSB(Input("getDeviceInfoUSB")));
        // The pause lets device notifications arrive, so the second getDeviceInfoUSB can show what
        // the first one could not.
        Thread.Sleep(seconds * 1000);
        Call("getDeviceInfoUSB", new MOUSEUSB().getDeviceInfoUSB(Input("getDeviceInfoUSB")));
        Call("releaseAIUSB", new MOUSEUSB().releaseAIUSB(Input("releaseAIUSB")));
    }

    static void Ble(int seconds, string[] args)
    {
        // The factory gives a fresh MouseTest for every call, as the host binding does. Only state
        // the bridge keeps beyond one instance carries from call to call.
        Func<torrerel.MouseTest> mouse = () => new torrerel.MouseTest();
        var connected = new ManualResetEventSlim();
        Call("lotDeviceConnect", mouse().lotDeviceConnect(Input("lotDeviceConnect", null, v => { if ((string)v == "connected_success") connected.Set(); })));
        // Unlike Usb, the wait's result is ignored, so the BLE sequence runs even when no
        // connection was reported in time.
        connected.Wait(seconds * 1000);
        Call("initLd2", mouse().initLd2(Input("initLd2")));
        Call("setBleCMDCallback", mouse().setBleCMDCallback(Input("setBleCMDCallback")));
        Call("setBleDATACallback", mouse().setBleDATACallback(Input("setBleDATACallback")));
        Call("getDeviceInfo", mouse().getDeviceInfo(Input("getDeviceInfo")));
        // The DPI goes to the bridge as a string, either the third argument or "1600".
        Call("setDPI", mouse().setDPI(Input("setDPI", args.Length > 2 ? args[2] : "1600")));
        Call("setBLELOG", mouse().setBLELOG(Input("setBLELOG")));
        // Invoke and getMsg get raw arguments here, not an Input object, so no callback is
        // attached.
        Call("Invoke", mouse().Invoke("x"));
        Call("getMsg", mouse().getMsg(null));
        Call("lotBusinessAuth", mouse().lotBusinessAuth(Input("lotBusinessAuth")));
        Thread.Sleep(seconds * 1000);
        Call("getDeviceToken", mouse().getDeviceToken(Input("getDeviceToken")));
        Call("getDeviceAuthStatus", mouse().getDeviceAuthStatus(Input("getDeviceAuthStatus")));
        Call("freshToken", mouse().freshToken(Input("freshToken")));
        Call("getDeviceInfo", mouse().getDeviceInfo(Input("getDeviceInfo")));
        Call("releaseLd2", mouse().releaseLd2(Input("releaseLd2")));
    }

    static void AiMouse(int seconds)
    {
        // AIMOUSE reports through events on one long-lived instance. Every handler is attached
        // before initLd2, so notifications raised during initialisation are printed too.
        var mouse = new AIMOUSE.MouseBle();
        var ready = new ManualResetEventSlim();
        mouse.initStatusFinish += ok => Console.WriteLine("initStatusFinish: " + ok);
        mouse.deviceGetInfo += info => Console.WriteLine("deviceGetInfo: " + info);
        mouse.dataGetInfo += data => Console.WriteLine("dataGetInfo: " + data.Length + " bytes");
        // Command bytes print as hex without dashes, for example { 0x0A, 0x67 } gives "0A67".
        mouse.cmdGetInfo += cmd => Console.WriteLine("cmdGetInfo: " + BitConverter.ToString(cmd).Replace("-", ""));
        mouse.lotAuth += ok => Console.WriteLine("lotAuth: " + ok);
        // ready is set whatever the init outcome, because ok is ignored. The wait times out only
        // if the callback never fires.
        mouse.setinint_callback(ok => ready.Set());
        mouse.initLd2();
        if (!ready.Wait(seconds * 1000))
            return;
        Console.WriteLine("getDeviceInfo returned: " + mouse.getDeviceInfo());
        Console.WriteLine("setCPI returned: " + mouse.setCPI("1600"));
        mouse.lotBusinessAuth();
        Thread.Sleep(seconds * 1000);
        mouse.releaseLd2();
        // getMsg is read after releaseLd2, so it shows the value left after release.
        Console.WriteLine("getMsg returned: " + mouse.getMsg());
    }

    static void Monitor(string[] args)
    {
        // The monitor list is printed before and after any change, so the two printouts show what
        // the settings did.
        var m = new MonitorControl_DDC.MonitorManager();
        Action print = () =>
        {
            foreach (var i in m.Monitors)
                Console.WriteLine($"{i.Index}: {i.Description} {i.DeviceName} DDC={i.SupportsDDC} brightness={i.CurrentBrightness}/{i.MaxBrightness} colour={i.CurrentColorTemp}");
            Console.WriteLine(m.StatusMessage);
        };
        print();
        // uint.Parse throws on a non-numeric or negative brightness or colour, which ends the run.
        if (args.Length > 1) m.SetBrightness(uint.Parse(args[1]));
        if (args.Length > 2) m.SetColor(uint.Parse(args[2]));
        print();
    }

    static void Autorun(string[] args)
    {
        // args[1] is the path, args[2] the name and args[3] the mode. Any mode but "query" writes
        // the setting, and only "on" turns it on, so "off" or any other word turns it off. Fewer
        // than four arguments makes args[3] throw.
        if (args[3] != "query") SystemHelper.SetAutoRun(args[1], args[2], args[3] == "on");
        Console.WriteLine("IsAutoRun: " + SystemHelper.IsAutoRun(args[1], args[2]));
    }
}
