/*
 * Connects to a Bluetooth LE device and subscribes to its notifications, keeping all per-device
 * state in arrays indexed by count_service_save. GetAvalableCharacteristics picks the service,
 * reads its characteristics from the device and records the positions of two characteristics found
 * by UUID. If the second UUID is found, it calls getDataCharacteristic_zh and
 * GetCurrentBleCharacteristic_zh. GetCurrentBleCharacteristic_zh reads descriptors and the
 * presentation format, then calls HookNotify_zh and SubscribeNotifyAsync_zh. The subscribe methods
 * write the client configuration descriptor and, on success, attach ValueChanged handlers, copy
 * the current device, id and service into the save arrays, mark the link connected and fire the
 * connect callbacks. Every method here is async void and is called without awaiting, so each
 * caller carries on as soon as the callee reaches its first await.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;
using System.Timers;
using BLEComm;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace torrerel
{
    public partial class MouseTest
    {
        /// <summary>
        /// Turns on Notify or Indicate for the data characteristic in slot count_service_save. It
        /// returns without doing anything when the array is null or when that characteristic
        /// supports neither.
        /// </summary>
        async private void SubscribeNotifyAsync_data()
        {
            GattClientCharacteristicConfigurationDescriptorValue cccdValue = GattClientCharacteristicConfigurationDescriptorValue.None;
            if (ble_Characteristic_data == null)
            {
                return;
            }
            GattCharacteristicProperties properties = ble_Characteristic_data[count_service_save].CharacteristicProperties;
            if (properties.HasFlag(GattCharacteristicProperties.Notify) || properties.HasFlag(GattCharacteristicProperties.Indicate))
            {

                // The descriptor write goes through callback_Characteristic_data, which now holds
                // the same characteristic object as ble_Characteristic_data for this slot.
                callback_Characteristic_data[count_service_save] = ble_Characteristic_data[count_service_save];
                GattCommunicationStatus status = GattCommunicationStatus.Unreachable;
                cccdValue = GattClientCharacteristicConfigurationDescriptorValue.None;
                // Indicate is chosen over Notify when both are set, so properties of
                // Notify|Indicate give Indicate, and Notify alone gives Notify.
                if (properties.HasFlag(GattCharacteristicProperties.Indicate))
                {
                    cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Indicate;
                }
                else
                {
                    if (properties.HasFlag(GattCharacteristicProperties.Notify))
                    {
                        cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Notify;
                    }
                }

                //在Notify特征上写入ClientCharacteristicConfigurationDescriptor表示找开通知特征
                try
                {
                    status = await callback_Characteristic_data[count_service_save].WriteClientCharacteristicConfigurationDescriptorAsync(cccdValue);
                    // The handler is attached only after the device accepts the write, so a failed
                    // write leaves no handler and no saved state.
                    if (status == GattCommunicationStatus.Success)
                    {
                        //注册读取数据的回调函数
                        ble_Characteristic_data[count_service_save].ValueChanged += Characteristic_ValueChangedAI;
                        if (ble_Characteristic_data[count_service_save] == null)
                            System.Console.WriteLine("data没有成功赋值123");
                        else
                            System.Console.WriteLine("data成功赋值123");
                        // The current ble_Device, id_mouse, name_mouse_type and service are copied
                        // into this slot so later code can find them by index.
                        initstatus_test = 10;
                        deviceid_success += id_mouse;
                        File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", "datacreateblestart2..\n");
                        File.AppendAllText(Application.UserAppDataPath + "\\blestart.txt", "data Device connected..\n");
                        ble_Device_save[count_service_save] = ble_Device;
                        id_mouse_save[count_service_save] = id_mouse;
                        id_mouse_save_type[count_service_save] = name_mouse_type;
                        ble_Services_save[count_service_save] = ble_Service[count_service_save];
                        System.Console.WriteLine("data成功订阅了服务特征变化的通知" + initstatus_test);
                        File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", "data成功订阅了服务特征变化的通知 ....\n");
                        ble_connect = true;
                        needrecon_blue = false;
                        // When a token string is held, both it and the URL parameter string are
                        // cleared and stb_app_deinit runs on each successful subscription.
                        if (hs_token_str.Length > 0)
                        {
                            hs_token_str = "";
                            hs_urlparam_str = "";
                            stb_app_deinit();
                        }

                        // The count grows only when this slot is the next unused one. With slots 0
                        // and 1 filled the count is 2: subscribing slot 2 makes it 3, while
                        // resubscribing slot 1 leaves it at 2.
                        if (count_service_save == sum_deveice_count)
                        {
                            sum_deveice_count++;
                        }
                        System.Console.WriteLine("connected_success123");
                        // The acknowledgement is sent only when the status was not already 2, so a
                        // second success in a row does not send it again.
                        if (connected_ble_status != 2)
                        {
                            testconnectack("connected_success");
                        }
                        current_id_test = count_service_save;
                        System.Console.WriteLine("connected_success125");
                        connected_ble_status = 2;
                        // The init callback fires on every successful subscription, not only the
                        // first.
                        if (m_back_init != null)
                        {
                            m_back_init("init_success");
                        }
                    }
                    else
                    {
                        // On a non-success status only a log line is written, and the connection
                        // flags keep their earlier values.
                        System.Console.WriteLine(String.Format("未成功订阅服务特征变化的通知: {0}", status));
                    }

                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// Follows the same steps as the data variant, but on success it attaches handlers to two
        /// characteristics chosen by the indices that GetAvalableCharacteristics found.
        /// </summary>
        async private void SubscribeNotifyAsync_zh()
        {
            GattClientCharacteristicConfigurationDescriptorValue cccdValue = GattClientCharacteristicConfigurationDescriptorValue.None;
            if (ble_Characteristic == null)
            {
                return;
            }
            GattCharacteristicProperties properties = ble_Characteristic[count_service_save].CharacteristicProperties;
            if (properties.HasFlag(GattCharacteristicProperties.Notify) || properties.HasFlag(GattCharacteristicProperties.Indicate))
            {

                callback_Characteristic[count_service_save] = ble_Characteristic[count_service_save];
                GattCommunicationStatus status = GattCommunicationStatus.Unreachable;
                cccdValue = GattClientCharacteristicConfigurationDescriptorValue.None;
                if (properties.HasFlag(GattCharacteristicProperties.Indicate))
                {
                    cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Indicate;
                }
                else
                {
                    if (properties.HasFlag(GattCharacteristicProperties.Notify))
                    {
                        cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Notify;
                    }
                }

                //在Notify特征上写入ClientCharacteristicConfigurationDescriptor表示找开通知特征
                try
                {
                    
                    // ble_Characteristic for this slot was set by GetCurrentBleCharacteristic_zh
                    // to the entry at my_slect_ch_id2, so the descriptor is written on that
                    // characteristic.
                    status = await callback_Characteristic[count_service_save].WriteClientCharacteristicConfigurationDescriptorAsync(cccdValue);
                    if (status == GattCommunicationStatus.Success)
                    {
                        //注册读取数据的回调函数
                        if (my_slect_ch_id2 >= 0)
                        {
                            // The my_slect_ch_id2 characteristic feeds
                            // Characteristic_ValueChanged_zh and the my_slect_ch_id1
                            // characteristic feeds Characteristic_ValueChangedAI_zh, both taken
                            // from this slot's characteristic list.
                            ble_Characteristics[count_service_save][my_slect_ch_id2].ValueChanged += Characteristic_ValueChanged_zh;
                            ble_Characteristics[count_service_save][my_slect_ch_id1].ValueChanged += Characteristic_ValueChangedAI_zh;
                        }
                        if (ble_Characteristic[count_service_save] == null)
                            System.Console.WriteLine("没有成功赋值123");
                        else
                            System.Console.WriteLine("成功赋值123");
                        initstatus_test = 10;
                        deviceid_success += id_mouse;
                        File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", "createblestart2..\n");
                        File.AppendAllText(Application.UserAppDataPath + "\\blestart.txt", "Device connected..\n");
                        ble_Device_save[count_service_save] = ble_Device;
                        id_mouse_save[count_service_save] = id_mouse;
                        id_mouse_save_type[count_service_save] = name_mouse_type;
                        ble_Services_save[count_service_save] = ble_Service[count_service_save];
                        System.Console.WriteLine("成功订阅了服务特征变化的通知" + initstatus_test);
                        File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", "成功订阅了服务特征变化的通知 ....\n");
                        ble_connect = true;
                        needrecon_blue = false;
                        if (hs_token_str.Length > 0)
                        {
                            hs_token_str = "";
                            hs_urlparam_str = "";
                            stb_app_deinit();
                        }
                        
                        // Same slot-count rule as in the data variant: the count grows only when
                        // this slot equals the current count.
                        if (count_service_save == sum_deveice_count)
                        {
                            sum_deveice_count++;
                        }
                        System.Console.WriteLine("connected_success123");
                        if (connected_ble_status != 2)
                        {
                            testconnectack("connected_success");
                        }
                        current_id_test = count_service_save;
                        System.Console.WriteLine("connected_success125");
                        connected_ble_status = 2;
                        if (m_back_init != null)
                        {
                            m_back_init("init_success");
                        }
                    }
                    else
                    {
                        System.Console.WriteLine(String.Format("未成功订阅服务特征变化的通知: {0}", status));
                    }
                    
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// Makes characteristic chara_id of this slot the current one, reads its descriptors from
        /// the device, keeps its presentation format and then starts the notify setup.
        /// </summary>
        async private void GetCurrentBleCharacteristic_zh(int chara_id)
        {
            System.Console.WriteLine("正在读取特征的数据类别");
            ble_Characteristic[count_service_save] = ble_Characteristics[count_service_save][chara_id];
            if (ble_Characteristic[count_service_save] != null)
            {
                try
                {
                        // A failed descriptor read is only logged, and the method goes on to the
                        // presentation formats and the subscription.
                        GattDescriptorsResult getDescriptorsResult = await ble_Characteristic[count_service_save].GetDescriptorsAsync(BluetoothCacheMode.Uncached);
                        if (getDescriptorsResult.Status != GattCommunicationStatus.Success)
                            System.Console.WriteLine("Descriptor read failure: " + getDescriptorsResult.Status.ToString());
                        // The slot is reset first, so it keeps a format only when the
                        // characteristic reports exactly one. Zero formats, or two or more, leave
                        // it null.
                        presentationFormat[count_service_save] = null;
                        if (ble_Characteristic[count_service_save].PresentationFormats.Count > 0)
                        {

                            if (ble_Characteristic[count_service_save].PresentationFormats.Count.Equals(1))
                            {
                                File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", count_service_save+":presentationFormat12321..\n");
                                presentationFormat[count_service_save] = ble_Characteristic[count_service_save].PresentationFormats[0];
                            }
                            else
                            {
                                File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", count_service_save + ":presentationFormat4567..\n");
                            }
                        }
                    File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", count_service_save + ":presentationFormat123215..\n");
                    System.Console.WriteLine("特征类别获取成功.");
                        GattCharacteristicProperties properties = ble_Characteristic[count_service_save].CharacteristicProperties;
                        System.Console.WriteLine("该特征支持操作属性 {" + properties.ToString() + "}");
                    //设置特征notify注册回调函数
                    HookNotify_zh();
                    SubscribeNotifyAsync_zh();
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("设备暂时不可达");
                    StartBleDeviceWatcher();
                }
            }
        }

        /// <summary>
        /// Selects the service for this slot, asks for access, lists its characteristics and
        /// records where two known UUIDs sit in that list.
        /// </summary>
        async private void GetAvalableCharacteristics()
        {
            try
            {
                // With more than three services, the one at my_slect_ser_id is used. Otherwise
                // ble_Service for this slot keeps whatever was assigned before this call.
                if (ble_Services[count_service_save].Count > 3)
                { 
                    ble_Service[count_service_save] = ble_Services[count_service_save][my_slect_ser_id];
                }
                var accessStatus = await ble_Service[count_service_save].RequestAccessAsync();
                if (accessStatus == DeviceAccessStatus.Allowed)
                {
                    GattCharacteristicsResult result;

                    // Uncached makes the list come from the device rather than from the system
                    // cache.
                    result = await ble_Service[count_service_save].GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
                    if (result.Status == GattCommunicationStatus.Success)
                    {

                        var characs = result.Characteristics;
                        //对应的蓝牙服务的特征数量
                        System.Console.WriteLine(String.Format("找到 {0} 个服务特征", characs.Count));
                        // The list is stored before it is scanned, so the indices found below
                        // point into this same stored list.
                        ble_Characteristics[count_service_save] = characs;
                        // count is the position in the list. For example, a match on the third
                        // characteristic stores 2.
                        int count = 0;
                        foreach (GattCharacteristic c in characs)
                        {
                            string text = BLE_Info.GetCharacteristicName(c);

                            File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", c.Uuid + "\n");
                            System.Console.WriteLine(text);
                            // Matching uses Contains on the UUID string. If a UUID appears more
                            // than once the last position wins, and if it does not appear the
                            // index keeps its earlier value.
                            if (c.Uuid.ToString().Contains("0783b03e-8535-b5a0-7140-a304d2194cb8"))
                            {
                                my_slect_ch_id1 = count;
                            }
                            if (c.Uuid.ToString().Contains("0783b63e-8535-b5a0-7140-a304d2495cb6"))
                            {
                                my_slect_ch_id2 = count;
                            }
                            count++;
                        }
                        File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", my_slect_ch_id2 + "my_slect_ch_id2\n");
                        File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", my_slect_ch_id1 + "my_slect_ch_id1\n");
                        // Setup continues only when the second UUID has a position.
                        // onInitChanged(true) is reported right away, because the call before it
                        // is not awaited and the subscription has not finished.
                        if (my_slect_ch_id2 >= 0)
                        {
                            getDataCharacteristic_zh(my_slect_ch_id2);
                            GetCurrentBleCharacteristic_zh(my_slect_ch_id2);
                            onInitChanged(true);
                        }
                    }
                    else 
                    {
                        // When the characteristic read fails, only the count of the returned list
                        // is logged, and ble_Characteristics for this slot is not changed.
                        System.Console.WriteLine("获取当前服务特征12312399900");
                        var characs = result.Characteristics;
                        System.Console.WriteLine(String.Format("找到 {0} 个服务特征", characs.Count));
                    }
                }
                // When access is denied, the slot gets an empty list, so later lookups find no
                // characteristics instead of an old list.
                if (accessStatus != DeviceAccessStatus.Allowed)
                {
                    ble_Characteristics[count_service_save] = new List<GattCharacteristic>();
                }

            }
            catch (Exception ex) 
            {
                onInitChanged(false);
            }
        }
    }
}
