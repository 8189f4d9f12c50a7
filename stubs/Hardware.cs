// Stand-in support shared by the managed stand-ins (CyUSB, NAudio WinMM recording, Windows BLE):
// reads the hardware file named by STANDIN_HARDWARE (JSON, live: polled for changes), records what
// the project writes to a device in the file named by STANDIN_WRITES, and plays a device's frames
// and replies as its entry says. No protocol knowledge lives here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Standin
{
    public static class Hardware
    {
        static readonly object gate = new object();
        static JObject current = new JObject();
        static string stamp = "";
        static Timer poll;

        /// <summary>Raised (on a pool thread) after the hardware file changed and was read again.</summary>
        public static event Action Changed;

        static Hardware()
        {
            Reload();
            poll = new Timer(_ => { if (Reload()) Changed?.Invoke(); }, null, 100, 100);
        }

        static bool Reload()
        {
            string path = Environment.GetEnvironmentVariable("STANDIN_HARDWARE");
            string now = "";
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                var info = new FileInfo(path);
                now = info.LastWriteTimeUtc.Ticks + ":" + info.Length;
            }
            lock (gate)
            {
                if (now == stamp) return false;
                JObject read = new JObject();
                try { if (now != "") read = JObject.Parse(File.ReadAllText(path)); }
                catch (Exception) { return false; } // half-written file: try again at the next tick
                stamp = now;
                current = read;
                return true;
            }
        }

        /// <summary>The entries of one kind ("usb", "ble", "audio") as the file lists them now.</summary>
        public static List<JObject> Entries(string kind)
        {
            lock (gate)
                return (current[kind] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
        }

        /// <summary>A frame's bytes: { "hex": "..." } or { "text": "..." }.</summary>
        public static byte[] Bytes(JObject frame)
        {
            string hex = (string)frame["hex"];
            if (hex != null)
            {
                hex = hex.Replace(" ", "");
                return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            }
            return Encoding.UTF8.GetBytes((string)frame["text"] ?? "");
        }

        public static string Hex(byte[] data) => BitConverter.ToString(data).Replace("-", "");

        /// <summary>Appends one line "id hex" to STANDIN_WRITES, if set.</summary>
        public static void RecordWrite(string id, byte[] data)
        {
            string path = Environment.GetEnvironmentVariable("STANDIN_WRITES");
            if (string.IsNullOrEmpty(path)) return;
            lock (gate) File.AppendAllText(path, id + " " + Hex(data) + "\n");
        }

        /// <summary>The frames of each reply whose "when" (text or hex) the written bytes contain.</summary>
        public static List<JObject> RepliesTo(JObject entry, byte[] written)
        {
            string text = Encoding.UTF8.GetString(written), hex = Hex(written);
            var frames = new List<JObject>();
            foreach (JObject reply in (entry["replies"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                string when = (string)reply["when"] ?? "";
                if (text.Contains(when) || hex.Contains(when.Replace(" ", "").ToUpperInvariant()))
                    frames.AddRange((reply["then"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>());
            }
            return frames;
        }

        /// <summary>The frames sent once the project opens or subscribes to the device.</summary>
        public static List<JObject> Frames(JObject entry) =>
            (entry["frames"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();

        /// <summary>Sends the frames in order on a thread of its own, each after its "afterMs".</summary>
        public static void Play(IEnumerable<JObject> frames, Action<JObject, byte[]> send)
        {
            var list = frames.ToList();
            if (list.Count == 0) return;
            new Thread(() =>
            {
                foreach (var f in list)
                {
                    int after = (int?)f["afterMs"] ?? 0;
                    if (after > 0) Thread.Sleep(after);
                    send(f, Bytes(f));
                }
            }) { IsBackground = true }.Start();
        }
    }
}
