/*
 * Finds a connected BLE mouse's GATT services and picks the characteristics it will listen on,
 * storing each result in per-slot arrays indexed by count_service_save. getService reads the
 * uncached service list and sorts the device into one of two kinds by whether any service's
 * DeviceId contains a fixed fragment. For the first kind it starts getCharacteristic and
 * getCharacteristic_data, which each pick a service by its position, request access, read its
 * characteristics and pass one index on to getDataCharacteristic or getDataCharacteristic_data;
 * for the second kind it selects the matching service and calls GetAvalableCharacteristics. The
 * last two methods read descriptors, keep a presentation format when there is exactly one, and
 * then hook and subscribe notifications. Results go out through onInitChanged, some failures
 * restart the device watcher, and progress is appended to logbledebug.txt under the user's
 * application data path.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace torrerel
{
    public partial class MouseTest
    {
 
        // GATT 特征值

        async  void  getCharacteristic()
        {
            // The method is async void, so an exception cannot reach the caller; any exception
            // thrown in this block, including one from an awaited call, ends in
            // onInitChanged(false).
            try
            {


          
                // With 7 or more services the last one is taken as the control service (8 services
                // gives index 7); with fewer, ble_Service keeps what getService set, which is
                // services[3] when the device has more than three.
                if (ble_Services[count_service_save].Count >= 7)
                {
                   ble_Service[count_service_save] = ble_Services[count_service_save][ble_Services[count_service_save].Count-1];
                }
                // If access is not allowed, the branch at the end stores an empty characteristic
                // list and reports nothing to onInitChanged.
                var accessStatus = await ble_Service[count_service_save].RequestAccessAsync();
                if (accessStatus == Windows.Devices.Enumeration.DeviceAccessStatus.Allowed)
                {
        
                    // Uncached mode reads the characteristics from the device rather than from the
                    // system's cached copy.
                    var result = await ble_Service[count_service_save].GetCharacteristicsAsync(Windows.Devices.Bluetooth.BluetoothCacheMode.Uncached);
                    if (result.Status == Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success)
                    {
                        var characteristics = result.Characteristics;
                        Console.WriteLine(string.Format("找到 {0} 个服务特征", characteristics.Count));
                        // Stored per slot so that getDataCharacteristic can index into this list.
                        ble_Characteristics[count_service_save] = characteristics;
                        foreach (var current_characteristic_id in characteristics)
                        {
                            var the_name = BLEComm.BLE_Info.GetCharacteristicName(current_characteristic_id);
                            Console.WriteLine(the_name);
                        }

                        // With zero or one characteristic nothing is reported.
                        // getDataCharacteristic is async void and is not awaited, so
                        // onInitChanged(true) fires as soon as that call reaches its first await,
                        // before descriptors are read or notifications subscribed, and even if
                        // that work later fails.
                        if (ble_Characteristics[count_service_save].Count > 1)
                        {

                             // Index 1 is the control characteristic, so the service must expose
                             // at least two.
                             getDataCharacteristic(1);
                        
                              onInitChanged(true);
                 

                        }
                    }
                    else
                    {
                        // A non-success status only logs the count; the characteristic slot is
                        // left unchanged and no init result is sent.
                        Console.WriteLine("获取当前服务特征12312399900");
                        var characteristics = result.Characteristics;
                        Console.WriteLine(string.Format("找到 {0} 个服务特征", characteristics.Count));

                    }

                }
                else
                {
                    // Access denied leaves an empty list in the slot, so later Count checks see
                    // zero.
                    ble_Characteristics[count_service_save] = new List<Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic>();
                }
            }
            catch (Exception e)
            {
                onInitChanged(false);
            }
        }
        /// <summary>
        /// Mirrors getCharacteristic for the data service but uses the first characteristic; both
        /// methods can call onInitChanged, so for this device kind it may receive two results, in
        /// either order.
        /// </summary>
        async void getCharacteristic_data()
        {
            try
            {



                if (ble_Services[count_service_save].Count >= 7)
                {
                    // With 7 or more services the data service is the third from last; with fewer,
                    // ble_Service_data keeps whatever it held before, and if that is null the
                    // access request throws into the catch below, which reports init failure.
                    ble_Service_data[count_service_save] = ble_Services[count_service_save][ble_Services[count_service_save].Count - 3];
                }
                File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + @"\logbledebug.txt", "ble_Service_data..\n");
                // Runs on whichever service the slot holds, either set just above or left over
                // from before.
                var accessStatus = await ble_Service_data[count_service_save].RequestAccessAsync();
                if (accessStatus == Windows.Devices.Enumeration.DeviceAccessStatus.Allowed)
                {

                    var result = await ble_Service_data[count_service_save].GetCharacteristicsAsync(Windows.Devices.Bluetooth.BluetoothCacheMode.Uncached);
                    if (result.Status == Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success)
                    {
                        var characteristics = result.Characteristics;
                        Console.WriteLine(string.Format("找到 {0} 个服务特征", characteristics.Count));
                        // Kept per slot for getDataCharacteristic_data, which indexes into it.
                        ble_Characteristics_data[count_service_save] = characteristics;
                        foreach (var current_characteristic_id in characteristics)
                        {
                            var the_name = BLEComm.BLE_Info.GetCharacteristicName(current_characteristic_id);
                        }
                        File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + @"\logbledebug.txt", string.Format("找到 {0} 个服务特征", characteristics.Count) + "\n");
                        // At least one characteristic is needed because index 0 is read; as above,
                        // true is reported before the data characteristic setup has finished.
                        if (ble_Characteristics_data[count_service_save].Count > 0)
                        {

                            getDataCharacteristic_data(0);

                            onInitChanged(true);


                        }
                    }
                    else
                    {
                        // As in getCharacteristic, a failed read is only logged, with nothing
                        // stored or reported.
                        Console.WriteLine("获取当前服务特征12312399900");
                        var characteristics = result.Characteristics;
                        Console.WriteLine(string.Format("找到 {0} 个服务特征", characteristics.Count));

                    }

                }
                else
                {
                    // Denied access stores an empty list for the data slot and sends no init
                    // result.
                    ble_Characteristics_data[count_service_save] = new List<Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic>();
                }
            }
            catch (Exception e)
            {
                onInitChanged(false);
            }
        }



        /// <summary>
        /// Entry point of the discovery chain; every step after it is chosen from the service list
        /// read here.
        /// </summary>
        async  void getService()
        {
            File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + @"\logbledebug.txt", DateTime.Now + "getService ...\n");
            Windows.Devices.Bluetooth.GenericAttributeProfile.GattDeviceServicesResult result;
            try
            {
                // On an exception the method reports init failure and returns, without the device
                // watcher restart that a non-success status gets below.
                result = await ble_Device.GetGattServicesAsync(Windows.Devices.Bluetooth.BluetoothCacheMode.Uncached);
            }
            catch (Exception e)
            {
                onInitChanged(false);
                return;
            }
            File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + @"\logbledebug.txt", DateTime.Now + "getService1 ...\n");
            // A non-success status restarts the device watcher in the else branch at the end.
            if (result.Status == Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success)
            {
                File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + @"\logbledebug.txt", DateTime.Now + "getService2 ...\n");
           

                var services = result.Services;
                Console.WriteLine(string.Format("找到 {0} 个服务", services.Count));
                // Stored before either branch runs, because getCharacteristic and
                // getCharacteristic_data read this list to count and pick services.
                ble_Services[count_service_save] = services;
                File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + @"\logbledebug.txt",  services.Count + "getService3 ...\n");
                foreach (var current_service in services)
                {
                    var the_name = BLEComm.BLE_Info.GetServiceName(current_service);

                }
                // A device with fewer than four services keeps the slot's service as it was.
                if (services.Count > 3)
                {
                    ble_Service[count_service_save] = services[3];
                }

                File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + @"\logbledebug.txt", name_mouse + services.Count + "getService4 ...\n");
                // 1 means no service matched the fragment and 2 means one did; the loop stops at
                // the first match.
                int pelbevex_or_zh = 1;
                foreach (var current_service in services)
                {
                    var the_name = BLEComm.BLE_Info.GetServiceName(current_service);
                    if (current_service.DeviceId.Contains("0000fff1-0000-1000-8000"))
                    {
                        pelbevex_or_zh = 2;
                        break;
                    }

                }
                if (pelbevex_or_zh == 1)
                {
                    name_mouse_type = "NMMouse";
                    File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + @"\logbledebug.txt", "pelbevex_mouse ....\n");
                    // Both are async void and are not awaited, so the control and data setups run
                    // interleaved from their first await on, and each reads count_service_save at
                    // the time of each access.
                    getCharacteristic();
                    getCharacteristic_data();
                }

                if (pelbevex_or_zh == 2)
                {

                    name_mouse_type = "VMouse";
                    File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + @"\logbledebug.txt", "zh_mouse ....\n");

                    // The loop does not break, so who_is_it ends as the index of the last matching
                    // service; matches at indices 2 and 5 give 5.
                    int who_is_it = -1;

                    int serviceCount = 0;
                    foreach (var current_service in services)
                    {
                        var the_name = BLEComm.BLE_Info.GetServiceName(current_service);

                        if (current_service.DeviceId.Contains("0000fff1-0000-1000-8000"))
                        {
                            File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + @"\logbledebug.txt", current_service.DeviceId + "\n");
                            who_is_it = serviceCount;
                        }
                        serviceCount += 1;

                    }
                    // This branch only runs when the first loop found a match, and this loop tests
                    // the same condition over the same list, so the index is set whenever
                    // execution reaches here.
                    if (who_is_it >= 0)
                    {
                        ble_Service[count_service_save] = services[who_is_it];
                        // The chosen index is recorded next to the service before
                        // GetAvalableCharacteristics runs.
                        my_slect_ser_id = who_is_it;
                        GetAvalableCharacteristics();
                    }
                }
            }
            else
            {
                Console.WriteLine("设备不可访问");
                StartBleDeviceWatcher();
            }

        }

        /// <summary>
        /// Selects the control characteristic by index, records that index in my_slect_ch_id4 and
        /// sets up notifications on it; callers check the list's Count before passing the index.
        /// </summary>
        async void getDataCharacteristic(int chara_id)
        {

            Console.WriteLine("正在读取特征的数据类别");
            ble_Characteristic[count_service_save] = ble_Characteristics[count_service_save][chara_id];
            my_slect_ch_id4 = chara_id;
            // A null entry ends the method quietly, without an init result or a watcher restart.
            if (ble_Characteristic[count_service_save] == null)
            {
                return;
            }
            try
            {
                GattDescriptorsResult result = await ble_Characteristic[count_service_save].GetDescriptorsAsync(BluetoothCacheMode.Uncached);

                // A failed descriptor read is only logged; the method goes on to check
                // presentation formats and subscribe anyway.
                if (result.Status != GattCommunicationStatus.Success)
                {
                    Console.WriteLine("Descriptor read failure: " + result.Status.ToString());
                }
                // Cleared first so a format from an earlier pass on this slot does not remain; it
                // stays null when there are zero formats or more than one.
                presentationFormat[count_service_save] = null;

                if (ble_Characteristic[count_service_save].PresentationFormats.Count > 0)
                {
                 
                    if (ble_Characteristic[count_service_save].PresentationFormats.Count.Equals(1))
                    {
                        File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + @"\logbledebug.txt", count_service_save + ":presentationFormat12321..\n");
                        presentationFormat[count_service_save] = ble_Characteristic[count_service_save].PresentationFormats[0];

                    }
                    else
                    {
                        File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + @"\logbledebug.txt", count_service_save + ":presentationFormat4567..\n");
                    }
                }
                File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + @"\logbledebug.txt", count_service_save + ":presentationFormat123215..\n");
                Console.WriteLine("特征类别获取成功.");

                Console.WriteLine("该特征支持操作属性 {" + ble_Characteristic[count_service_save].CharacteristicProperties.ToString() + "}");

                // The notification handler is attached before the subscription request is made.
                HookNotify();
                SubscribeNotifyAsync();
           
            }
            catch (Exception e)
            {
                // Any exception in the descriptor or subscription steps restarts the device
                // watcher rather than reporting init failure.
                Console.WriteLine("设备暂时不可达");
                StartBleDeviceWatcher();
            }
         
        }


        /// <summary>
        /// Same steps as getDataCharacteristic for the data characteristic, but no selected-index
        /// field is updated here.
        /// </summary>
        async void getDataCharacteristic_data(int chara_id)
        {

            Console.WriteLine("正在读取特征的数据类别data");
            ble_Characteristic_data[count_service_save] = ble_Characteristics_data[count_service_save][chara_id];
            if (ble_Characteristic_data[count_service_save] == null)
            {
                return;
            }
            try
            {
                GattDescriptorsResult result = await ble_Characteristic_data[count_service_save].GetDescriptorsAsync(BluetoothCacheMode.Uncached);

                if (result.Status != GattCommunicationStatus.Success)
                {
                    Console.WriteLine("Descriptor read failure: " + result.Status.ToString());
                }
                // Reset for the same reason as the control slot: only a single format is kept,
                // otherwise null.
                presentationFormat_data[count_service_save] = null;

                if (ble_Characteristic_data[count_service_save].PresentationFormats.Count > 0)
                {

                    if (ble_Characteristic_data[count_service_save].PresentationFormats.Count.Equals(1))
                    {
                        File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + @"\logbledebug.txt",count_service_save+ ":data presentationFormat12321..\n");
                        presentationFormat_data[count_service_save] = ble_Characteristic_data[count_service_save].PresentationFormats[0];

                    }
                    else
                    {
                        File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + @"\logbledebug.txt", count_service_save + ":data presentationFormat4567..\n");
                    }
                }
                File.AppendAllText(System.Windows.Forms.Application.UserAppDataPath + @"\logbledebug.txt", count_service_save + ":data presentationFormat123215..\n");
                Console.WriteLine("特征类别获取成功.");

                Console.WriteLine("该特征支持操作属性 {" + ble_Characteristic_data[count_service_save].CharacteristicProperties.ToString() + "}");

                // Handler first, then subscription, in the same order as the control
                // characteristic.
                HookNotify_data();
                SubscribeNotifyAsync_data();

            }
            catch (Exception e)
            {
                // As for the control characteristic, an exception restarts the watcher and does
                // not call onInitChanged.
                Console.WriteLine("设备暂时不可达");
                StartBleDeviceWatcher();
            }

        }
    }

}
