// Stand-in for Cypress's CyUSB.dll (HID part only, the members elecUSBMouse calls). Devices are the "usb"
// entries of the hardware file (Standin.Hardware): { vid, pid, path, reportLength (default 65),
// frames, replies }, one entry per HID interface. The list follows the live file: an entry added
// raises DeviceAttached, one taken out raises DeviceRemoved, and a removed device compares equal
// to null, as the callers' `myHidDevice != null` checks expect. Dispose closes the handle: it reads
// and writes no more. ReadInput waits for
// the next input report (the entry's frames, queued at the first read, then the replies to writes);
// WriteOutput records the report in STANDIN_WRITES and queues the replies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Standin;

namespace CyUSB
{
    public static class CyConst
    {
        public const byte DEVICES_HID = 0x02;
    }

    public class USBEventArgs : EventArgs
    {
        public int VendorID, ProductID;
    }

    public class USBDevice : IDisposable
    {
        internal JObject entry;
        internal volatile bool gone, closed;
        public int VendorID => Convert.ToInt32((string)entry["vid"], 16);
        public int ProductID => Convert.ToInt32((string)entry["pid"], 16);
        public string Path => (string)entry["path"];
        public void Dispose() { closed = true; }

        public static bool operator ==(USBDevice a, USBDevice b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(USBDevice a, USBDevice b) => !(a == b);
        static bool Alive(USBDevice d) => !ReferenceEquals(d, null) && !d.gone;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class CyHidReport
    {
        public byte ID;
        public int RptByteLen;
        public byte[] DataBuf;
        internal CyHidReport(int length) { RptByteLen = length; DataBuf = new byte[length]; }
    }

    public class CyHidDevice : USBDevice
    {
        readonly Queue<byte[]> reports = new Queue<byte[]>();
        bool opened;
        public CyHidReport Inputs, Outputs;

        internal CyHidDevice(JObject entry)
        {
            this.entry = entry;
            int length = (int?)entry["reportLength"] ?? 65;
            Inputs = new CyHidReport(length);
            Outputs = new CyHidReport(length);
        }

        void Queue(IEnumerable<JObject> frames) => Hardware.Play(frames, (f, data) =>
        {
            lock (reports) { reports.Enqueue(data); Monitor.PulseAll(reports); }
        });

        public bool ReadInput()
        {
            lock (reports)
            {
                if (!opened) { opened = true; Queue(Hardware.Frames(entry)); }
                while (reports.Count == 0 && !gone && !closed) Monitor.Wait(reports, 100);
                if (gone || closed) return false;
                byte[] data = reports.Dequeue();
                Array.Clear(Inputs.DataBuf, 0, Inputs.RptByteLen);
                Array.Copy(data, Inputs.DataBuf, Math.Min(data.Length, Inputs.RptByteLen));
                return true;
            }
        }

        public bool WriteOutput()
        {
            if (gone || closed) return false;
            byte[] data = (byte[])Outputs.DataBuf.Clone();
            Hardware.RecordWrite(Path, data);
            Queue(Hardware.RepliesTo(entry, data));
            return true;
        }
    }

    public class USBDeviceList : IEnumerable
    {
        readonly List<CyHidDevice> devices = new List<CyHidDevice>();
        public event EventHandler DeviceAttached, DeviceRemoved;

        public USBDeviceList(byte deviceMask)
        {
            devices.AddRange(Hardware.Entries("usb").Select(e => new CyHidDevice(e)));
            Hardware.Changed += Refresh;
        }

        void Refresh()
        {
            var now = Hardware.Entries("usb");
            List<CyHidDevice> removed, added;
            lock (devices)
            {
                removed = devices.Where(d => !now.Any(e => (string)e["path"] == d.Path)).ToList();
                added = now.Where(e => !devices.Any(d => d.Path == (string)e["path"])).Select(e => new CyHidDevice(e)).ToList();
                devices.RemoveAll(removed.Contains);
                devices.AddRange(added);
            }
            foreach (var d in removed)
            {
                d.gone = true;
                DeviceRemoved?.Invoke(this, new USBEventArgs { VendorID = d.VendorID, ProductID = d.ProductID });
            }
            foreach (var d in added)
                DeviceAttached?.Invoke(this, new USBEventArgs { VendorID = d.VendorID, ProductID = d.ProductID });
        }

        public int Count { get { lock (devices) return devices.Count; } }
        public int DeviceIndex(USBDevice device) { lock (devices) return devices.IndexOf(device as CyHidDevice); }
        public IEnumerator GetEnumerator() { lock (devices) return devices.ToList().GetEnumerator(); }
    }
}
