/*
 * Connects a Windows app to one Bluetooth LE device, exchanges JSON text commands with it, and
 * raises events for its replies. initLd2 starts a device watcher. DeviceWatcher_Added records each
 * named device and, on one whose name equals a fixed string, stops watching and calls
 * pair_service. getService keeps the fourth GATT service, getCharacteristic loads its
 * characteristics and requires at least four, and getDataCharacteristic with HookNotify subscribes
 * to characteristics 2, 0 and 3. Writes go to characteristic 2 (ble_Characteristic) or 3, and
 * incoming packets are routed by source characteristic and length into the cmdGetInfo,
 * dataGetInfo, deviceGetInfo and lotAuth events, until releaseLd2 unhooks and frees everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using Windows.Security.Cryptography;
using System.IO;
using BLEComm;
using LvYeCommon;
using static torrerel.MouseTest;

namespace AIMOUSE
{
    public partial class MouseBle
    {
		/// <summary>
		/// Watcher created by StartBleDeviceWatcher; DeviceWatcher_Added compares its sender to
		/// this field, so events from any earlier watcher instance are ignored.
		/// </summary>
		private DeviceWatcher deviceWatcher;
        private ListViewColumnSorter lvwColumnSorter;
        /// <summary>
        /// The connected device; getService reads its GATT services, and releaseLd2 unhooks,
        /// disposes and nulls it.
        /// </summary>
        private BluetoothLEDevice ble_Device;
        /// <summary>
        /// Id and name of the device matched in DeviceWatcher_Added, stored just before
        /// pair_service is called.
        /// </summary>
        private string id_mouse;
        private string name_mouse;
        private BluetoothLEDevice last_ble_Device;
        /// <summary>
        /// All GATT services of ble_Device as returned by getService; only index 3 is used, and
        /// releaseLd2 disposes every entry.
        /// </summary>
        private IReadOnlyList<GattDeviceService> ble_Services;
        private GattDeviceService ble_Service;
        /// <summary>
        /// Characteristics of ble_Service. The code needs at least four entries: index 0 carries AI
        /// data, 2 carries commands and device info, and 3 is the lot channel. It is set to an
        /// empty list when access is refused, so the handlers' Count checks return early.
        /// </summary>
        private IReadOnlyList<GattCharacteristic> ble_Characteristics;
        /// <summary>
        /// Holds characteristic 2 once getDataCharacteristic(2) runs.
        /// WriteBufferToSelectedCharacteristicAsync writes through it, and all three value handlers
        /// drop packets while it is null.
        /// </summary>
        private GattCharacteristic ble_Characteristic;
        private GattCharacteristic last_ble_Characteristic;
        /// <summary>
        /// Set by HookNotify to the characteristic whose CCCD it writes;
        /// Characteristic_ValueChanged reads its flags and ignores notifications while it is null.
        /// </summary>
        private GattCharacteristic callback_Characteristic;
        /// <summary>
        /// Presentation format of ble_Characteristic, kept only when there is exactly one,
        /// otherwise null; all three value handlers pass it to BLE_Info.FormatValueByPresentation.
        /// </summary>
        private GattPresentationFormat presentationFormat;
        /// <summary>
        /// HRESULTs matched by the write methods' exception filters; they are uint, so the filters
        /// compare them with unchecked int casts.
        /// </summary>
        private readonly uint E_BLUETOOTH_ATT_WRITE_NOT_PERMITTED = 0x80650003;
        private readonly uint E_BLUETOOTH_ATT_INVALID_PDU = 0x80650004;
        private readonly uint E_ACCESSDENIED = 0x80070005;
        private readonly uint E_DEVICE_NOT_AVAILABLE = 0x800710DF; // HRESULT_FROM_WIN32(ERROR_DEVICE_NOT_AVAILABLE);
        /// <summary>
        /// Devices seen by the watcher, keyed by id. A repeat Added for a known id is ignored, and
        /// releaseLd2 clears the dictionary so a later scan can add them again.
        /// </summary>
        private Dictionary<string, DeviceInformation> devices = new Dictionary<string, DeviceInformation>();
        private IBuffer ble_result;
        private bool init_sdk;

        /// <summary>
        /// Raised with true when service and characteristic lookup succeeded, false on any failure
        /// along the way; setinint_callback adds handlers to it.
        /// </summary>
        public event CallbackFunction initStatusFinish;

        /// <summary>
        /// 获取命令接收结果
        /// </summary>
        public event CallbackCmdInfo cmdGetInfo;

        /// <summary>
        /// 获取数据接收结果 //io  data receive action
        /// </summary>
        public event CallbackRecorder dataGetInfo;

        /// <summary>
        /// 获取设备信息
        /// </summary>
        public event CallbackDeviceInfo deviceGetInfo;

        /// <summary>
        /// lot认证完毕
        /// </summary>
        public event CallbackLotAuth lotAuth;

        /// <summary>
        /// Each on… method invokes its event only when a handler is attached; with none, the value
        /// is dropped silently.
        /// </summary>
        protected virtual void onLotAuth(bool isAuth)
        {
            if (lotAuth != null)
                lotAuth(isAuth);
        }
        /// <summary>
        /// 触发设备额参数事件
        /// </summary>
        /// <param name="deviceInf"></param>
        protected virtual void onDeviceGetInfo(string deviceInf)
        {
            if (deviceGetInfo != null)
                deviceGetInfo(deviceInf);
        }

        /// <summary>
        /// 触发数据记录事件
        /// </summary>
        /// <param name="recinf"></param>
        protected virtual void onDataGetInfo(byte[] recinf)
        {
            if (dataGetInfo != null) dataGetInfo(recinf);
        }

        /// <summary>
        /// 触发命令结果
        /// </summary>
        /// <param name="cmdinf"></param>
        protected virtual void onCmdGetInfo(byte[] cmdinf)
        {
            if (cmdGetInfo != null)
                cmdGetInfo (cmdinf);
        }

        /// <summary>
        /// status of init change event
        /// </summary>
        /// <param name="ret">true init well ,false init failure</param>
        protected virtual void onInitChanged(bool ret)
        {
            if (initStatusFinish != null)
                initStatusFinish(ret);
        }

        /// <summary>
        /// Runs for each device reported by a watcher. The body executes synchronously inside an
        /// action, and any exception is swallowed, so one bad entry never breaks the watcher
        /// callbacks.
        /// </summary>
        private void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation deviceInfo)
        {
            try
            {
                new Action(() =>
                {
                    if (sender == deviceWatcher)
                    {
                        // A device already recorded under this id is skipped, so the name match
                        // below fires at most once per id until releaseLd2 clears the dictionary.
                        if (!devices.ContainsKey(deviceInfo.Id))
                        {
                            // Unnamed devices are not recorded, so a later Added for the same id
                            // that carries a name can still be matched.
                            if (deviceInfo.Name != "")
                            {
                                Console.WriteLine(deviceInfo.Name);
                                devices.Add(deviceInfo.Id, deviceInfo);
                                if (deviceInfo.Name == "VMouse")
                                {
                                    // Id and name are stored before the watcher is stopped and
                                    // pair_service is called, so pairing can read them.
                                    id_mouse = deviceInfo.Id;
                                    name_mouse = deviceInfo.Name;
                                    // Stopping here ends the scan as soon as the target name is
                                    // seen.
                                    StopBleDeviceWatcher();
                                    pair_service();
                                }
                            }

                        }

                    }
                }).Invoke();
            }
            catch
            {
            }
        }

        private void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {

        }

        private void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {

        }

        private void DeviceWatcher_EnumerationCompleted(DeviceWatcher sender, object e)
        {
            new Action(() =>
            {
                Console.WriteLine("设备搜索完毕");
            }).Invoke();
        }

        private void DeviceWatcher_Stopped(DeviceWatcher sender, object e)
        {
            new Action(() =>
            {
                Console.WriteLine("搜索被终止");
            }).Invoke();
        }

        private void StartBleDeviceWatcher()
        { 
			// Extra properties the watcher reports for each endpoint: device address, connected
			// flag and LE connectable flag.
			string[] requestedProperties = { "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsConnected", "System.Devices.Aep.Bluetooth.Le.IsConnectable" };
			
			// Advanced Query Syntax filter that keeps only endpoints whose protocol id equals the
			// given value.
			string aqsAllBluetoothLEDevices = "(System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\")";
			
            // Each call creates a new watcher and replaces the field, which is why
            // DeviceWatcher_Added checks its sender against it.
            deviceWatcher = DeviceInformation.CreateWatcher(
                aqsAllBluetoothLEDevices,
                requestedProperties,
                DeviceInformationKind.AssociationEndpoint);

            // All handlers are attached before Start, so no Added event from the initial
            // enumeration is missed.
            deviceWatcher.Added += DeviceWatcher_Added;
            deviceWatcher.Updated += DeviceWatcher_Updated;
            deviceWatcher.Removed += DeviceWatcher_Removed;
            deviceWatcher.EnumerationCompleted += DeviceWatcher_EnumerationCompleted;
            deviceWatcher.Stopped += DeviceWatcher_Stopped;

            deviceWatcher.Start();
        }

		private void StartBleAdvertisementWatcher()
		{
            BluetoothLEAdvertisementWatcher bluetoothLEAdvertisementWatcher = new BluetoothLEAdvertisementWatcher();

			// Every received advertisement is passed to Watcher_Received.
			bluetoothLEAdvertisementWatcher.Received += Watcher_Received;
			bluetoothLEAdvertisementWatcher.Start();
		}
		private void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
		{
			
			var bluetoothAddress = args.BluetoothAddress;
			//先进制转为string
			string addr = bluetoothAddress.ToString("x");
			// Formats the address as lowercase hex and splits it at every position two characters
			// past the previous split (\G), except at the end ((?!$)), then joins with colons. For
			// example, 0xa1b2c3d4e5f6 becomes "a1b2c3d4e5f6" and then "a1:b2:c3:d4:e5:f6".
			addr = String.Join(":", System.Text.RegularExpressions.Regex.Split(addr, "(?<=\\G.{2})(?!$)"));
		
			new Action(() => {
            }).Invoke();
		}

        /// <summary>
        /// Async void, so getDataCharacteristic does not wait for the subscription; any exception
        /// from the CCCD write is caught and only logged.
        /// </summary>
        private async void HookNotify()
        {
            // Does nothing until getDataCharacteristic has set ble_Characteristic.
            if(ble_Characteristic != null)
            { 
                // Initialize status
                GattCharacteristicProperties properties = ble_Characteristic.CharacteristicProperties;

                //订阅特征一旦有变化必须处理
                if (properties.HasFlag(GattCharacteristicProperties.Notify) ||
                    properties.HasFlag(GattCharacteristicProperties.Indicate))
                {
                    // Saved so Characteristic_ValueChanged can read the flags of the subscribed
                    // characteristic.
                    callback_Characteristic = ble_Characteristic;

                    GattCommunicationStatus status = GattCommunicationStatus.Unreachable;
                    GattClientCharacteristicConfigurationDescriptorValue cccdValue = GattClientCharacteristicConfigurationDescriptorValue.None;

                    // When a characteristic supports both Indicate and Notify, Indicate wins
                    // because it is tested first.
                    if (properties.HasFlag(GattCharacteristicProperties.Indicate))
                    {
                        cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Indicate;
                    }

                    else if (properties.HasFlag(GattCharacteristicProperties.Notify))
                    {
                        cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Notify;
                    }

                    try
                    {
                        // BT_Code: Must write the CCCD in order for server to send indications.
                        status = await callback_Characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(cccdValue);
                        // Handlers are attached only after the device accepts the CCCD write. On
                        // any other status nothing is subscribed, and only the status is logged.
                        if (status == GattCommunicationStatus.Success)
                        {
                            ble_Characteristic.ValueChanged += Characteristic_ValueChanged;

                            // Characteristics 3 and 0 get their own handlers here, while only
                            // ble_Characteristic's descriptor is written above. The indexing
                            // relies on getCharacteristic having checked for more than three
                            // characteristics.
                            ble_Characteristics[3].ValueChanged += Characteristic_ValueChangedlot;
                            ble_Characteristics[0].ValueChanged += Characteristic_ValueChangedAI;

                            Console.WriteLine("成功订阅了服务特征变化的通知");
                        }
                        else
                        {
                            Console.WriteLine(String.Format("未成功订阅服务特征变化的通知: {0}", status));
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the characteristics of the chosen service and reports the outcome through
        /// onInitChanged. The method is async void, so its caller continues at once, and every
        /// path, including exceptions, ends in an onInitChanged call.
        /// </summary>
        private async void getCharacteristic()
		{
			try
			{
                // Re-selects service 3 when more than three services exist; otherwise it keeps
                // ble_Service as getService left it.
                if(ble_Services.Count>3)
                { 
                    ble_Service = ble_Services[3];  //3 write    
                }

                // Only an Allowed access status continues; any other status resets the
                // characteristic list and reports false.
                DeviceAccessStatus accessStatus = await ble_Service.RequestAccessAsync();

                if (accessStatus == DeviceAccessStatus.Allowed)
                {
                    // BT_Code: Determine the characteristic objects given by the GATT server.
                    GattCharacteristicsResult result = await ble_Service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
                    if (result.Status == GattCommunicationStatus.Success)
                    {
                        // The list comes from an uncached read of the device, so it reflects the
                        // device rather than the system's stored copy.
                        ble_Characteristics = result.Characteristics;

                        /*遍历输出特征*/
                        Console.WriteLine(String.Format("找到 {0} 个服务特征", ble_Characteristics.Count));
                        foreach (GattCharacteristic dc in ble_Characteristics)
                        {
                            Console.WriteLine(BLE_Info.GetCharacteristicName(dc));
                        }
                        // Four characteristics are the minimum because the handlers index 0, 2 and
                        // 3. Three or fewer end initialization with false.
                        if(ble_Characteristics.Count>3)
                        {
                            // getDataCharacteristic is async void and not awaited, so the true
                            // below is raised before the descriptor read and the notification
                            // subscription have finished.
                            getDataCharacteristic(2);
                            onInitChanged(true);
                        }
                        else
                        {
                            onInitChanged(false);
                        }
                    }
                    else
                    {
                        onInitChanged(false);
                    }
                }
                else
                {
                    // An empty list, rather than a stale or null one, makes later Count checks
                    // fail cleanly.
                    ble_Characteristics = new List<GattCharacteristic>();
                    onInitChanged(false);
                }
            }
            catch (Exception)
            {
                onInitChanged(false);
            }
        }

        /// <summary>
        /// Reads the device's GATT services uncached and stores them. It continues to
        /// getCharacteristic only when at least four services exist, and every failure reports
        /// false through onInitChanged.
        /// </summary>
        private async void getService()
        {
            // BT_Code: Currently Bluetooth APIs don't provide a mechanism for working with Extended Properties, 
            // and thus will not return any properties marked as Extended as part of the Services retrieved. 
            GattDeviceServicesResult result;
            try
            {
                // Any exception here ends the attempt with false, including one thrown when
                // ble_Device is null.
                result = await ble_Device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
            }
            catch
            {
                onInitChanged(false);
                return;
            }

            if (result.Status == GattCommunicationStatus.Success)
            {
                var services = result.Services;
                Console.WriteLine(String.Format("找到 {0} 个服务", services.Count));
                // Stored before the count check so releaseLd2 can dispose the services even when
                // initialization fails.
                ble_Services = services;

                foreach (GattDeviceService dc in services)
                {
                    BLE_Info.GetServiceName(dc);

                }
                // Index 3 needs at least four services: three services report false, while four
                // select services[3].
                if (services.Count < 4)
                {
                    onInitChanged(false);
                    return;
                }
                ble_Service = services[3];
                // Not awaited, so getService returns before the characteristics are loaded; the
                // result arrives only through initStatusFinish.
                getCharacteristic();
            }
            else
            {
                Console.WriteLine("设备不可访问");
                onInitChanged(false);
            }
        }

        /// <param name="chara_id">0 Notify 1 - 2 - 3 write</param>
        private async void getDataCharacteristic(int chara_id)
        {

            Console.WriteLine("正在读取特征的数据类别");

            // The index lookup sits outside the try. The only caller passes 2 after confirming
            // more than three characteristics exist.
            ble_Characteristic = ble_Characteristics[chara_id];

            if (ble_Characteristic == null)
            { 
                return; 
            }

            // 获取描述符的链表
            try
            {

                GattDescriptorsResult dresult = await ble_Characteristic.GetDescriptorsAsync(BluetoothCacheMode.Uncached);
                // A failed descriptor read is only logged; the method still reads presentation
                // formats and subscribes.
                if (dresult.Status != GattCommunicationStatus.Success)
                {
                    Console.WriteLine("Descriptor read failure: " + dresult.Status.ToString());
                }
                // BT_Code: There's no need to access presentation format unless there's at least one. 
                presentationFormat = null;
                // presentationFormat was reset to null just above, so with zero or several formats
                // it stays null for the handlers.
                if (ble_Characteristic.PresentationFormats.Count > 0)
                {
                    if (ble_Characteristic.PresentationFormats.Count.Equals(1))
                    {
                        // Get the presentation format since there's only one way of presenting it
                        presentationFormat = ble_Characteristic.PresentationFormats[0];
                    }
                }

                Console.WriteLine("特征类别获取成功.");

                // HookNotify, called below, is async void, so this method finishes before the CCCD
                // write completes.
                GattCharacteristicProperties properties = ble_Characteristic.CharacteristicProperties;

                Console.WriteLine("该特征支持操作属性 {" + properties.ToString() + "}");

                // BT_Code: Hook up the Characteristic.ValueChanged event to handle notifications of characteristic value changes.
                HookNotify();

            }
            catch (Exception)
            {
                Console.WriteLine("设备暂时不可达");
            }
        }

        /// <summary>
        /// Handles notifications from characteristic 3. Any packet longer than five bytes counts as
        /// the lot authentication reply: lotAuth is raised with true and the bytes are logged.
        /// Shorter packets raise nothing, and false is never raised here.
        /// </summary>
        private void Characteristic_ValueChangedlot(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // Returns early when the characteristic list was emptied by a refused access request.
            if (ble_Characteristics.Count < 4)
            {
                return;
            }
            GattCharacteristicProperties properties = ble_Characteristics[3].CharacteristicProperties;
            if (properties.HasFlag(GattCharacteristicProperties.Indicate))
            {
                Console.WriteLine("收到Indicate通知");
            }
            if (properties.HasFlag(GattCharacteristicProperties.Notify))
            {
                Console.WriteLine("收到Notify通知");
            }
            // Packets are dropped once releaseLd2 has set ble_Characteristic to null.
            if (ble_Characteristic == null)
            {
                return;
            }
            new Action(() =>
            {
                IBuffer value = args.CharacteristicValue;
                string dataType = "";
                BLE_Info.FormatValueByPresentation(value, presentationFormat, out dataType);
                try
                {
                    byte[] data;
                    // The raw bytes, not the formatted value, decide what happens next.
                    CryptographicBuffer.CopyToByteArray(value, out data);
                    if (data.Length > 5)
                    {
                        // The event is raised before the file write, so a failing write does not
                        // stop delivery; I/O errors are swallowed by the empty catch.
                        onLotAuth(true);
                        // A StreamWriter opened on a bare path overwrites the file, so it holds
                        // only the latest packet, decoded as UTF-8.
                        StreamWriter writer = new StreamWriter("log12debug.txt");
                        writer.Write(Encoding.UTF8.GetString(data));
                        writer.Close();
                    }
                }
                catch
                {
                }
            }).Invoke();
        }

        /// <summary>
        /// Handles notifications from characteristic 0 and routes packets by exact length. A
        /// 128-byte packet raises dataGetInfo, a 16-byte packet raises cmdGetInfo, and any other
        /// length, for example 20, is dropped. Each delivered packet also overwrites its own log
        /// file.
        /// </summary>
        private void Characteristic_ValueChangedAI(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            if (ble_Characteristics.Count < 4)
            {
                return;
            }
            GattCharacteristicProperties properties = ble_Characteristics[0].CharacteristicProperties;
            if (properties.HasFlag(GattCharacteristicProperties.Indicate))
            {
                Console.WriteLine("收到Indicate通知");
            }
            if (properties.HasFlag(GattCharacteristicProperties.Notify))
            {
                Console.WriteLine("收到Notify通知");
            }
            if (ble_Characteristic == null)
            {
                return;
            }
            new Action(() =>
            {
                IBuffer value = args.CharacteristicValue;
                string dataType = "";
                BLE_Info.FormatValueByPresentation(value, presentationFormat, out dataType);
                try
                {
                    byte[] data;
                    CryptographicBuffer.CopyToByteArray(value, out data);
                    int length = data.Length;
                    // Each event is raised before its log write, so an I/O error, swallowed below,
                    // never blocks delivery.
                    if (length == 128)
                    {
                        onDataGetInfo(data);
                        StreamWriter writer = new StreamWriter("log15debug.txt");
                        writer.Write(Encoding.UTF8.GetString(data));
                        writer.Close();
                    }
                    if (length == 16)
                    {
                        onCmdGetInfo(data);
                        StreamWriter writer = new StreamWriter("log13debug.txt");
                        writer.Write(Encoding.UTF8.GetString(data));
                        writer.Close();
                    }
                }
                catch
                {
                }
            }).Invoke();
        }

        /// <summary>
        /// Handles notifications on the characteristic that Write_data_ble writes to. Packets
        /// longer than five bytes are decoded whole as UTF-8 and raised through deviceGetInfo.
        /// </summary>
        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // callback_Characteristic is set only by HookNotify, so notifications before a
            // successful subscription are ignored.
            if (callback_Characteristic == null)
            {
                return;
            }
            GattCharacteristicProperties properties = callback_Characteristic.CharacteristicProperties;
            if (properties.HasFlag(GattCharacteristicProperties.Indicate))
            {
                Console.WriteLine("收到Indicate通知");
            }
            if (properties.HasFlag(GattCharacteristicProperties.Notify))
            {
                Console.WriteLine("收到Notify通知");
            }
            if (ble_Characteristic == null)
            {
                return;
            }
            new Action(() =>
            {
                IBuffer value = args.CharacteristicValue;
                string dataType = "";
                BLE_Info.FormatValueByPresentation(value, presentationFormat, out dataType);
                try
                {
                    byte[] data;
                    CryptographicBuffer.CopyToByteArray(value, out data);
                    if (data.Length > 5)
                    {
                        // Packets of five bytes or fewer never reach deviceGetInfo.
                        string deviceInf = Encoding.UTF8.GetString(data);
                        onDeviceGetInfo(deviceInf);
                    }
                }
                catch
                {
                }
            }).Invoke();
        }

        public void DoWork()
        {
        }

        /// <summary>
        /// Encodes text as UTF-8 and writes it to ble_Characteristic. Because the method is async
        /// void, callers cannot wait for it, and the outcome is only logged. Exceptions that pass
        /// the filters in WriteBufferToSelectedCharacteristicAsync surface at the await and are
        /// caught here.
        /// </summary>
        private async void Write_data_ble(string txt)
        {
            try
            {
                Console.WriteLine("正在写入数据");
                // Null or empty text sends nothing and only logs.
                if (!string.IsNullOrEmpty(txt))
                {
                    IBuffer buffer = CryptographicBuffer.ConvertStringToBinary(txt, BinaryStringEncoding.Utf8);
                    await WriteBufferToSelectedCharacteristicAsync(buffer);
                }
                else
                {
                    Console.WriteLine("数据为空");
                }
            }
            catch
            {
                Console.WriteLine("写入失败");
            }
        }

        /// <summary>
        /// Same flow as Write_data_ble, but the buffer goes to characteristic 3 through
        /// WriteBufferToSelectedCharacteristicAsynclot.
        /// </summary>
        private async void Write_data_bleLot(string txt)
        {
            try
            {
                Console.WriteLine("正在写入数据");
                if (!string.IsNullOrEmpty(txt))
                {
                    IBuffer buffer = CryptographicBuffer.ConvertStringToBinary(txt, BinaryStringEncoding.Utf8);
                    await WriteBufferToSelectedCharacteristicAsynclot(buffer);
                }
                else
                {
                    Console.WriteLine("数据为空");
                }
            }
            catch
            {
                Console.WriteLine("写入失败");
            }
        }

        int startqueryDevice = -1;
        int startsearchble = -1;

        /// <summary>
        /// AI 业务
        /// </summary>
        /// <param name="buffer"></param>
        private async Task<bool> WriteBufferToSelectedCharacteristicAsync(IBuffer buffer)
        {
            // BT_Code: Writes the value from the buffer to the characteristic.
            try
            {
                // Returns false without writing before initialization has set ble_Characteristic
                // or after releaseLd2 has cleared it.
                if (ble_Characteristic == null)
                {
                    return false;
                }
                var result = await ble_Characteristic.WriteValueWithResultAsync(buffer);

                // Only a Success status yields true; any other status is logged with its value and
                // yields false.
                if (result.Status == GattCommunicationStatus.Success)
                {
                    Console.WriteLine("写入成功");
                    return true;
                }
                else
                {
                    Console.WriteLine(String.Format("写入失败: {0}", result.Status));
                    return false;
                }
            }
            catch (Exception ex) when (ex.HResult == unchecked((int)E_BLUETOOTH_ATT_INVALID_PDU))
            {
                // Only the HRESULTs named in these filters are handled here; any other exception
                // propagates to the awaiting caller's catch.
                Console.WriteLine("系统错误 " + ex.Message);
                return false;
            }
            catch (Exception ex) when (ex.HResult == unchecked((int)E_BLUETOOTH_ATT_WRITE_NOT_PERMITTED) || ex.HResult == unchecked((int)E_ACCESSDENIED))
            {
                Console.WriteLine("系统错误 " + ex.Message);
                return false;
            }
        }

        //lot业务
        private async Task<bool> WriteBufferToSelectedCharacteristicAsynclot(IBuffer buffer)
        {
            // BT_Code: Writes the value from the buffer to the characteristic.
            try
            {
                // The write is allowed only once ble_Characteristic is set, which happens only
                // after getCharacteristic found more than three characteristics, so index 3
                // exists.
                if (ble_Characteristic == null)
                {
                    return false;
                }
                var result = await ble_Characteristics[3].WriteValueWithResultAsync(buffer);

                if (result.Status == GattCommunicationStatus.Success)
                {
                    Console.WriteLine("写入成功");
                    return true;
                }
                else
                {
                    Console.WriteLine(String.Format("写入失败: {0}", result.Status));
                    return false;
                }
            }
            catch (Exception ex) when (ex.HResult == unchecked((int)E_BLUETOOTH_ATT_INVALID_PDU))
            {
                Console.WriteLine("系统错误 " + ex.Message);
                return false;
            }
            catch (Exception ex) when (ex.HResult == unchecked((int)E_BLUETOOTH_ATT_WRITE_NOT_PERMITTED) || ex.HResult == unchecked((int)E_ACCESSDENIED))
            {
                Console.WriteLine("系统错误 " + ex.Message);
                return false;
            }
        }

        private void CurrentDevice_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            if (sender.ConnectionStatus == Windows.Devices.Bluetooth.BluetoothConnectionStatus.Disconnected)
            {
                if (ble_Device.DeviceId == null) // We've already disposed this object
                {
                    return;
                }

                new Action(() =>
                {
                }).Invoke();
            }
            else
            {
                new Action(() =>
                {
                }).Invoke();
            }
        }

		public string getMsg()
		{
            return "Message";
        }

        /// <summary>
        /// 设置通知回掉
        /// </summary>
        /// <param name="callback"></param>
        public void setinint_callback(CallbackFunction callback)
		{
            // Adds to initStatusFinish; registering the same delegate twice makes it run twice per
            // result.
            initStatusFinish += callback;
        }

        private async Task<bool> getinitstatus()
        {
            Thread.Sleep(2000);
           
            return false;
        }

        /// <summary>
        /// 获取设备参数
        /// </summary>
        /// <returns></returns>
        public bool getDeviceInfo()
        {
            //id sn 
            Write_data_ble("{\"cmd\":\"get_SN\"}");
            //battery
            Write_data_ble("{\"cmd\":\"get_battery_power\"}");
            //cpi
            Write_data_ble("{\"cmd\":\"get_CPI\"}");
            //brand
            Write_data_ble("{\"cmd\":\"get_brand\"}");

            //MAC
            Write_data_ble("{\"cmd\":\"get_MAC\"}");

            //Version
            Write_data_ble("{\"cmd\":\"get_version\"}");
            // All six writes start in sequence without being awaited, so this returns true
            // immediately whatever their outcome. Replies arrive later through the value handlers.
            return true;
        }

        /// <summary>
        /// lot设备认证业务开启
        /// </summary>
        public void lotBusinessAuth()
        {
            // The envelope has "sid", "ver" and a "data" field whose value is a string of escaped
            // JSON, not a nested object.
            string cmd = "{\"data\":\"{\\\"msg_type\\\":\\\"FGS_MSG_TYPE_START_FGS_REQ\\\",\\\"sidver\\\":1}\", \"sid\":\"FGS\", \"ver\" : 1}";
            // Goes to characteristic 3. Success is signalled only later, through lotAuth, when
            // that characteristic notifies with more than five bytes.
            Write_data_bleLot(cmd);
        }
        
        /// <summary>
        /// 关掉设备
        /// </summary>
        public void releaseLd2()
        {
            // Handlers are removed before services and device are disposed, and only when the list
            // still has the four entries the subscription used.
            if (ble_Characteristics != null && ble_Characteristics.Count > 3)
            {
                ble_Characteristics[0].ValueChanged -= Characteristic_ValueChangedAI;
                ble_Characteristics[3].ValueChanged -= Characteristic_ValueChangedlot;
            }
            if (ble_Characteristic != null)
            {
                ble_Characteristic.ValueChanged -= Characteristic_ValueChanged;
                // After nulling, writes return false and the value handlers drop packets until
                // initialization runs again.
                ble_Characteristic = null;
            }
            if (ble_Services != null)
            {
                foreach (GattDeviceService dc in ble_Services)
                {
                    dc.Dispose();
                }
                // Nulled after disposal so a second releaseLd2 does not dispose the services
                // again.
                ble_Services = null;
            }
            if (ble_Device != null)
            {
                // The connection handler is detached before Dispose, so it cannot run against a
                // disposed device.
                ble_Device.ConnectionStatusChanged -= CurrentDevice_ConnectionStatusChanged;
                ble_Device.Dispose();
                ble_Device = null;
            }
            // Stopping the watcher and clearing the known devices lets a later initLd2 scan match
            // the same device again.
            StopBleDeviceWatcher();
            devices.Clear();
        }

        /// <summary>
        /// 设置cpi
        /// </summary>
        /// <returns>状态</returns>
        public bool setCPI(string value)
        {

            // value is inserted as-is, so "1600" yields {"cmd":"set_config","set_CPI":"1600"}. The
            // value must not contain a double quote or backslash, or the JSON changes shape.
            string sendstr = "{\"cmd\":\"set_config\",\"set_CPI\":\"" + value + "\"}";

            Write_data_ble(sendstr);

            // True only means the write was started; its result is known only from the log.
            return true;

        }

        /// <summary>
        /// 初始化读写器
        /// </summary>
        public void initLd2()
        {
            //get all of bluetooth device
            StartBleDeviceWatcher();
        }
    }
}
