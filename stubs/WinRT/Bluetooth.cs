// Stand-in for the Windows Runtime Bluetooth LE API (Windows.Devices.Enumeration, Windows.Devices.Bluetooth
// [.GenericAttributeProfile|.Advertisement], Windows.Storage.Streams, Windows.Security.Cryptography, Windows.Foundation)
// and the AsBuffer/AsTask extensions of System.Runtime.InteropServices.WindowsRuntime: only the members torrerel and
// AIMOUSE call, in the shapes they call them. Async operations are plain Tasks; AsTask(token) throws
// TaskCanceledException when the token fires first. Devices are the "ble" entries of the hardware file (Standin.Hardware):
//   { "id", "name", "paired", "connected", "services": [ { "deviceId": "...{<service uuid>}...", "characteristics":
//     [ { "uuid", "properties": "Read, Write, Notify" } ] } ], "replies", "frames" }
// A DeviceWatcher raises Added for each listed device (selectors are not evaluated), then EnumerationCompleted 2 s later
// (a scan's length). A device raises ConnectionStatusChanged when its "connected" flips (an entry taken out counts as
// disconnected); GATT calls on a disconnected device answer Unreachable. A write is recorded (STANDIN_WRITES) and answered with the replies it
// matches; the "frames" are sent once the project first subscribes (descriptor Notify/Indicate) after connecting.
// Each reply or frame arrives as a ValueChanged notification on the characteristic named by its "uuid", else on the
// one written or subscribed. A disposed device sends nothing more.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Standin;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public class IBuffer
    {
        internal byte[] Data;
        public uint Length => (uint)Data.Length;
    }

    public enum ByteOrder { LittleEndian, BigEndian }

    public class DataReader
    {
        byte[] data;
        int at;
        public ByteOrder ByteOrder { get; set; } = ByteOrder.BigEndian;
        public static DataReader FromBuffer(IBuffer buffer) => new DataReader { data = buffer.Data };
        public byte ReadByte() => data[at++];
        public ushort ReadUInt16() => ByteOrder == ByteOrder.BigEndian ? (ushort)(data[at++] << 8 | data[at++]) : (ushort)(data[at++] | data[at++] << 8);
        public string ReadString(uint count)
        {
            at += (int)count;
            return new UTF8Encoding(false, true).GetString(data, at - (int)count, (int)count);
        }
    }
}

namespace Windows.Security.Cryptography
{
    public enum BinaryStringEncoding { Utf8 }

    public static class CryptographicBuffer
    {
        public static byte[] CopyToByteArray(IBuffer buffer) => (byte[])buffer.Data.Clone();
        public static void CopyToByteArray(IBuffer buffer, out byte[] value) => value = CopyToByteArray(buffer);
        public static IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding) => new IBuffer { Data = Encoding.UTF8.GetBytes(value) };
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeStandinExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new IBuffer { Data = source };

        public static Task<T> AsTask<T>(this Task<T> operation) => operation;

        /// <summary>
        /// The token only ends the wait in this stub: the underlying operation keeps running.
        /// WinRT's AsTask(token) also asks the operation itself to cancel.
        /// </summary>
        public static async Task<T> AsTask<T>(this Task<T> operation, CancellationToken token)
        {
            await Task.WhenAny(operation, Task.Delay(-1, token));
            if (!operation.IsCompleted) throw new TaskCanceledException();
            return await operation;
        }
    }
}

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind { AssociationEndpoint }
    public enum DeviceAccessStatus { Allowed }
    public enum DevicePairingProtection { None }
    public enum DevicePairingResultStatus { AlreadyPaired, Failed }

    public class DevicePairingResult { public DevicePairingResultStatus Status; }
    public class DeviceInformationUpdate { public string Id; }

    public class DeviceInformationPairing
    {
        internal JObject entry;
        public bool IsPaired => (bool?)entry["paired"] == true;
        public bool CanPair => !IsPaired;
        /// <summary>
        /// Pairing never succeeds in this stub: an unpaired device gives Failed. WinRT's PairAsync
        /// attempts a real pairing and can return Paired.
        /// </summary>
        public Task<DevicePairingResult> PairAsync(DevicePairingProtection protection) =>
            Task.FromResult(new DevicePairingResult { Status = IsPaired ? DevicePairingResultStatus.AlreadyPaired : DevicePairingResultStatus.Failed });
    }

    public class DeviceInformation
    {
        internal JObject entry;
        public string Id => (string)entry["id"];
        public string Name => (string)entry["name"] ?? "";
        public DeviceInformationPairing Pairing => new DeviceInformationPairing { entry = entry };
        /// <summary>
        /// This stub ignores the update, while WinRT applies it to the object's properties. Here
        /// the properties are read live from the entry instead.
        /// </summary>
        public void Update(DeviceInformationUpdate update) { }
        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind) => new DeviceWatcher();
    }

    public class DeviceWatcher
    {
        volatile bool stopped;
        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        /// <summary>
        /// This stub never raises Updated or Removed. A WinRT watcher raises them as devices change
        /// or leave.
        /// </summary>
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated, Removed;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted, Stopped;

        public void Start() => new Thread(() =>
        {
            foreach (var entry in Hardware.Entries("ble"))
                if (!stopped) Added?.Invoke(this, new DeviceInformation { entry = entry });
            Thread.Sleep(2000);
            if (!stopped) EnumerationCompleted?.Invoke(this, null);
        }) { IsBackground = true }.Start();

        public void Stop()
        {
            stopped = true;
            Stopped?.Invoke(this, null);
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode { Uncached }
    public enum BluetoothConnectionStatus { Disconnected, Connected }

    public class BluetoothLEDevice : IDisposable
    {
        BluetoothConnectionStatus last;
        bool framesSent, disposed;
        List<GattDeviceService> services;
        public string DeviceId { get; private set; }
        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        internal JObject Entry => Hardware.Entries("ble").FirstOrDefault(e => (string)e["id"] == DeviceId);
        public BluetoothConnectionStatus ConnectionStatus => (bool?)Entry?["connected"] == true ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;
        internal GattCommunicationStatus Status => ConnectionStatus == BluetoothConnectionStatus.Connected ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable;
        public DeviceInformation DeviceInformation => new DeviceInformation { entry = Entry };

        public static string GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus status) => "System.Devices.Aep.IsConnected:=" + (status == BluetoothConnectionStatus.Connected);

        public static Task<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            var device = new BluetoothLEDevice { DeviceId = deviceId };
            if (device.Entry == null) return Task.FromResult<BluetoothLEDevice>(null);
            device.last = device.ConnectionStatus;
            Hardware.Changed += device.Check;
            return Task.FromResult(device);
        }

        void Check()
        {
            lock (this)
            {
                if (ConnectionStatus == last) return;
                last = ConnectionStatus;
                framesSent = false;
            }
            ConnectionStatusChanged?.Invoke(this, null);
        }

        public void Dispose()
        {
            disposed = true;
            Hardware.Changed -= Check;
        }

        public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            services = services ?? ((JArray)Entry["services"]).Select(s => new GattDeviceService { entry = (JObject)s, Device = this }).ToList();
            return Task.FromResult(new GattDeviceServicesResult { Status = Status, Services = services });
        }

        internal void Subscribed(GattCharacteristic characteristic)
        {
            lock (this)
            {
                if (framesSent) return;
                framesSent = true;
            }
            Send(Hardware.Frames(Entry), characteristic);
        }

        internal void Send(List<JObject> frames, GattCharacteristic to) => Hardware.Play(frames, (frame, bytes) =>
        {
            string uuid = (string)frame["uuid"];
            if (Status == GattCommunicationStatus.Success && !disposed)
                (uuid == null ? to : services.SelectMany(s => s.Characteristics).First(c => c.Uuid == Guid.Parse(uuid))).Notify(bytes);
        });
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public class BluetoothLEAdvertisementReceivedEventArgs { public ulong BluetoothAddress; }

    /// <summary>No advertisements are played (nothing starts this watcher).</summary>
    public class BluetoothLEAdvertisementWatcher
    {
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;
        public void Start() { }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable }
    public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify, Indicate }

    [Flags]
    public enum GattCharacteristicProperties { Read = 2, Write = 8, Notify = 16, Indicate = 32 }

    public static class GattPresentationFormatTypes
    {
        public const byte Boolean = 0x01, UInt2 = 0x02, Utf8 = 0x19;
    }

    public class GattPresentationFormat { public byte FormatType; }
    public class GattDeviceServicesResult { public GattCommunicationStatus Status; public IReadOnlyList<GattDeviceService> Services; }
    public class GattCharacteristicsResult { public GattCommunicationStatus Status; public IReadOnlyList<GattCharacteristic> Characteristics; }
    public class GattDescriptorsResult { public GattCommunicationStatus Status; }
    public class GattWriteResult { public GattCommunicationStatus Status; }
    public class GattValueChangedEventArgs { public IBuffer CharacteristicValue; }

    public class GattDeviceService : IDisposable
    {
        internal JObject entry;
        List<GattCharacteristic> characteristics;
        public BluetoothLEDevice Device { get; internal set; }
        public string DeviceId => (string)entry["deviceId"];
        public Guid Uuid => Guid.TryParse(Regex.Match(DeviceId, @"\{([-0-9a-fA-F]{36})\}").Groups[1].Value, out Guid uuid) ? uuid : Guid.Empty;
        public BluetoothConnectionStatus ConnectionStatus => Device.ConnectionStatus;

        /// <summary>
        /// Handles here are each characteristic's index within its own service, so they repeat
        /// across services. Real GATT attribute handles are unique on the device.
        /// </summary>
        internal List<GattCharacteristic> Characteristics => characteristics = characteristics ??
            ((JArray)entry["characteristics"]).Select((c, i) => new GattCharacteristic { entry = (JObject)c, Service = this, AttributeHandle = (ushort)i }).ToList();

        public Task<IReadOnlyList<GattCharacteristic>> GetCharacteristicsAsync() => Task.FromResult<IReadOnlyList<GattCharacteristic>>(Characteristics);
        public Task<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode) =>
            Task.FromResult(new GattCharacteristicsResult { Status = Device.Status, Characteristics = Characteristics });
        /// <summary>
        /// Access is always Allowed here, while WinRT can return a denied status.
        /// </summary>
        public Task<DeviceAccessStatus> RequestAccessAsync() => Task.FromResult(DeviceAccessStatus.Allowed);
        /// <summary>
        /// Disposing a service does nothing in this stub. WinRT's Dispose closes the service's
        /// session.
        /// </summary>
        public void Dispose() { }
    }

    public class GattCharacteristic
    {
        internal JObject entry;
        internal GattDeviceService Service;
        public ushort AttributeHandle { get; internal set; }
        public Guid Uuid => Guid.Parse((string)entry["uuid"]);
        public GattCharacteristicProperties CharacteristicProperties =>
            (GattCharacteristicProperties)Enum.Parse(typeof(GattCharacteristicProperties), (string)entry["properties"], true);
        /// <summary>
        /// This stub always returns an empty list. WinRT returns the characteristic's Presentation
        /// Format descriptors.
        /// </summary>
        public IReadOnlyList<GattPresentationFormat> PresentationFormats => new GattPresentationFormat[0];
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        internal void Notify(byte[] value) => ValueChanged?.Invoke(this, new GattValueChangedEventArgs { CharacteristicValue = new IBuffer { Data = value } });

        public Task<GattDescriptorsResult> GetDescriptorsAsync(BluetoothCacheMode cacheMode) => Task.FromResult(new GattDescriptorsResult { Status = Service.Device.Status });

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue value)
        {
            var status = Service.Device.Status;
            if (status == GattCommunicationStatus.Success && value != GattClientCharacteristicConfigurationDescriptorValue.None)
                Service.Device.Subscribed(this);
            return Task.FromResult(status);
        }

        public Task<GattWriteResult> WriteValueWithResultAsync(IBuffer value)
        {
            var device = Service.Device;
            var status = device.Status;
            if (status == GattCommunicationStatus.Success)
            {
                Hardware.RecordWrite(device.DeviceId, value.Data);
                device.Send(Hardware.RepliesTo(device.Entry, value.Data), this);
            }
            return Task.FromResult(new GattWriteResult { Status = status });
        }
    }
}
