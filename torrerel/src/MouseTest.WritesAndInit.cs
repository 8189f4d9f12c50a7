/*
 * Writes commands to a connected Bluetooth LE device through GATT characteristics, reacts to its
 * connect and disconnect events, connects an SDK to the device through registered callbacks, and
 * keeps device details in a config file. The Write_data_* methods turn text or bytes into an
 * IBuffer and pass it to one of three WriteBuffer* helpers. Each helper writes to
 * ble_Characteristics[current_id_test] at a stored index, with a 2-second timeout and then one
 * 1-second retry. On a failed write the helpers set needrecon_blue. The connection handler sets
 * current_id_test, name_mouse_type and ble_connect, which the writers and initLd2 then read.
 * initLd2 registers the SDK callbacks before it calls stb_app_init, then reports through the
 * host's callback.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Windows.Storage.Streams;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;
using System.IO;

using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Windows.Forms;

using Microsoft.Win32;
using elecUSBMouse;


namespace torrerel
{

    public partial class MouseTest
    {


        public void DoWork()
        {
            

        }
        /// <summary>
        /// Because this is async void, callers cannot await it or see its exceptions. Any failure
        /// in the encoding or in the awaited helper is caught below and only logged. Null or empty
        /// text is logged and not sent. For an NMMouse the UTF-8 bytes go through the
        /// characteristic at my_slect_ch_id4. For every other type they go to the one at
        /// my_slect_ch_id2.
        /// </summary>
        private async void Write_data_ble(string txt)
        {
            try
            {

                // 写数据到bleblue

                Console.WriteLine("正在写入数据");
                int type_text = 1;
                if (!string.IsNullOrEmpty(txt))
                {
                    if (type_text == 1)
                    {
                        Console.WriteLine("正在写入数据123");

                        // An NMMouse is written through its control characteristic.
                        if (name_mouse_type == "NMMouse")
                        {
                            // Write_data_ble_pelbevex is async void, so the return happens as soon
                            // as its write has started, not when it ends.
                            Write_data_ble_pelbevex(System.Text.Encoding.UTF8.GetBytes(txt));
                            return;
                        }
                        // The bool result is not read. A failed write shows only through
                        // needrecon_blue and the helper's console output.
                        bool succ = await WriteBufferToSelectedCharacteristicAsync(System.Text.Encoding.UTF8.GetBytes(txt).AsBuffer());
                    }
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
        /// Sends raw bytes to the characteristic at my_slect_ch_id4 through the _hx helper. Unlike
        /// Write_data_ble, it does not check for empty input, so a zero-length array is still
        /// written.
        /// </summary>
        private async void Write_data_ble_pelbevex( byte[] cmd_bytes)
        {
            try
            {

                Console.WriteLine("正在写入数据");
                int type_text = 1;
                if (type_text == 1)
                {
                    Console.WriteLine("正在写入数据123");

                    // The awaited helper returns false, with no exception, when my_slect_ch_id4 is
                    // negative. That case reaches the catch below only when some other exception
                    // escapes the helper.
                    bool succ = await WriteBufferToSelectedCharacteristicAsync_hx(cmd_bytes.AsBuffer());
                }


            }
            catch
            {
                Console.WriteLine("写入失败");
            }
        }
        /// <summary>
        /// Sends text as UTF-8 to the characteristic at my_slect_ch_id2. It has no empty check. The
        /// VMouse commands sent through it are JSON text placed between the markers "-$$" and
        /// "$$-".
        /// </summary>
        private async void Write_data_ble_pelbevex_txt(string txt)
        {
            try
            {

                Console.WriteLine("正在写入数据");
                int type_text = 1;
                if (type_text == 1)
                {//string转消息流
                    Console.WriteLine("正在写入数据123");

                    // CryptographicBuffer builds the IBuffer straight from the string's UTF-8
                    // bytes, so no separate byte array is needed as in Write_data_ble.
                    IBuffer buffer = CryptographicBuffer.ConvertStringToBinary(txt, BinaryStringEncoding.Utf8);
                    bool succ = await WriteBufferToSelectedCharacteristicAsync(buffer);
                }


            }
            catch
            {
                Console.WriteLine("写入失败");
            }
        }

        /// <summary>
        /// Works like the text path of Write_data_ble, with no NMMouse branch, and writes through
        /// WriteBufferToSelectedCharacteristicAsynclot. That helper's own timeout path calls this
        /// method again with "123".
        /// </summary>
        private async void Write_data_bleLot(string txt)
        {
            try
            {

                Console.WriteLine("正在写入数据");
                int type_text = 1;
                if (!string.IsNullOrEmpty(txt))
                {
                    if (type_text == 1)
                    {//string转消息流
                        IBuffer buffer = CryptographicBuffer.ConvertStringToBinary(txt, BinaryStringEncoding.Utf8);
                        bool succ = await WriteBufferToSelectedCharacteristicAsynclot(buffer);
                    }
                }
                else
                {

                    Console.WriteLine("数据为空");
                }

            }
            catch
            {
                Console.WriteLine("写入失败123123213");
            }
        }
        /// <summary>
        /// It contains no await, so it runs synchronously on the caller's thread. It blocks that
        /// thread for 2000 ms and then returns a completed task holding false.
        /// </summary>
        private async Task<bool> getinitstatus()
        {
            Thread.Sleep(2000);
           return false;
        }

        /// <summary>
        /// A negative my_slect_ch_id2 means no characteristic is chosen, and the method returns
        /// false without writing. Otherwise the write goes to the characteristic at that index in
        /// the row current_id_test of ble_Characteristics. Exceptions other than a timeout or
        /// E_ACCESSDENIED are not caught here. They come out of the awaited task into the calling
        /// Write_data_* method, and its catch logs them.
        /// </summary>
        private async Task<bool> WriteBufferToSelectedCharacteristicAsync(Windows.Storage.Streams.IBuffer buffer)
        {

            if (my_slect_ch_id2 >= 0)
            {
                try
                {
                    // The source cancels itself after 2000 ms. AsTask(cts.Token) ties the WinRT
                    // operation to that token, so a write that stalls ends with the
                    // TaskCanceledException that is handled below.
                    using (var cts = new CancellationTokenSource(2 * 1000))
                    {

                        GattWriteResult result = await ble_Characteristics[current_id_test][my_slect_ch_id2].WriteValueWithResultAsync(buffer).AsTask(cts.Token);
                        GattCommunicationStatus status = result.Status;



                        // Only Success returns true. Unreachable and every other status both set
                        // needrecon_blue and return false, and differ only in the text they log.
                        if (status == GattCommunicationStatus.Success)
                        {
                            return true;
                        }
                        else if (status == GattCommunicationStatus.Unreachable)
                        {
                            needrecon_blue = true;
                            System.Console.WriteLine("括号3res3");
                            return false;
                        }
                        else
                        {
                            needrecon_blue = true;
                            System.Console.WriteLine("括号2res2");
                            return false;
                        }
                    }

                }
                catch (TaskCanceledException)
                {

                    // Write_data_ble writes the text "123". This call is async void, so it is not awaited and runs
                    // alongside the retry below.
                    Write_data_ble("123");

                    // Second try at the same write, with a shorter 1-second limit. A status result
                    // is handled the same way as on the first try.
                    try
                    {

                        using (var cts = new CancellationTokenSource())
                        {
                            // CancelAfter(1000) has the same effect as passing 1000 to the
                            // constructor, as the first try does with 2000.
                            cts.CancelAfter(1000);

                            GattWriteResult result = await ble_Characteristics[current_id_test][my_slect_ch_id2].WriteValueWithResultAsync(buffer).AsTask(cts.Token);
                            GattCommunicationStatus status = result.Status;


                            if (status == GattCommunicationStatus.Success)
                            {
                                return true;
                            }
                            else if (status == GattCommunicationStatus.Unreachable)
                            {
                                needrecon_blue = true;
                                System.Console.WriteLine("res3");
                                return false;
                            }
                            else
                            {
                                needrecon_blue = true;
                                System.Console.WriteLine("res2");
                                return false;
                            }
                        }

                    }
                    catch (TaskCanceledException)
                    {

                        // The write has now timed out twice. The device watcher is stopped and
                        // ble_Device is disposed, so no further GATT call can go through that
                        // object until a new device is assigned to ble_Device, as the connection
                        // handler does from ble_Device_save. Then needrecon_blue is set.
                        StopBleDeviceWatcher();
                        ble_Device.Dispose();
                        await Task.Delay(100);
                        needrecon_blue = true;

                        System.Console.WriteLine("res3123123");
                        return false;
                    }
                }
                catch (Exception ex) when (ex.HResult == unchecked((int)E_ACCESSDENIED))
                {
                    // HResult 0x80070005 - E_ACCESSDENIED
                    // This usually happens when a device reports that it support writing, but it actually doesn't.
                    System.Console.WriteLine("error");
                }
            }
            // Reached when no characteristic is selected or after the access-denied catch. Both
            // cases give false without setting needrecon_blue.
            return false;
        }
        /// <summary>
        /// Same flow as WriteBufferToSelectedCharacteristicAsync, with the same 2-second timeout,
        /// 1-second retry, disposal and flags, but it writes to the characteristic at
        /// my_slect_ch_id4.
        /// </summary>
        private async Task<bool> WriteBufferToSelectedCharacteristicAsync_hx(Windows.Storage.Streams.IBuffer buffer)
        {

            if (my_slect_ch_id4 >= 0)
            {
                try
                {
                    using (var cts = new CancellationTokenSource(2 * 1000))
                    {

                        GattWriteResult result = await ble_Characteristics[current_id_test][my_slect_ch_id4].WriteValueWithResultAsync(buffer).AsTask(cts.Token);
                        GattCommunicationStatus status = result.Status;



                        if (status == GattCommunicationStatus.Success)
                        {
                            return true;
                        }
                        else if (status == GattCommunicationStatus.Unreachable)
                        {
                            needrecon_blue = true;
                            System.Console.WriteLine("括号3res3");
                            return false;
                        }
                        else
                        {
                            needrecon_blue = true;
                            System.Console.WriteLine("括号2res2");
                            return false;
                        }
                    }

                }
                catch (TaskCanceledException)
                {

                    // When name_mouse_type is NMMouse, Write_data_ble sends "123" through
                    // Write_data_ble_pelbevex and so back into this method. The extra write then
                    // goes to this same characteristic. For other types it goes to
                    // my_slect_ch_id2.
                    Write_data_ble("123");

                    try
                    {

                        using (var cts = new CancellationTokenSource())
                        {
                            cts.CancelAfter(1000);

                            GattWriteResult result = await ble_Characteristics[current_id_test][my_slect_ch_id4].WriteValueWithResultAsync(buffer).AsTask(cts.Token);
                            GattCommunicationStatus status = result.Status;


                            if (status == GattCommunicationStatus.Success)
                            {
                                return true;
                            }
                            else if (status == GattCommunicationStatus.Unreachable)
                            {
                                needrecon_blue = true;
                                System.Console.WriteLine("res3");
                                return false;
                            }
                            else
                            {
                                needrecon_blue = true;
                                System.Console.WriteLine("res2");
                                return false;
                            }
                        }

                    }
                    catch (TaskCanceledException)
                    {

                        StopBleDeviceWatcher();
                        ble_Device.Dispose();
                        await Task.Delay(100);
                        needrecon_blue = true;

                        System.Console.WriteLine("res3123123");
                        return false;
                    }
                }
                catch (Exception ex) when (ex.HResult == unchecked((int)E_ACCESSDENIED))
                {
                    // HResult 0x80070005 - E_ACCESSDENIED
                    // This usually happens when a device reports that it support writing, but it actually doesn't.
                    System.Console.WriteLine("error");
                }
            }
            return false;
        }

        /// <summary>
        /// Same flow as WriteBufferToSelectedCharacteristicAsync on the characteristic at
        /// my_slect_ch_id2. Its logged strings start with "2", and on the first timeout it calls
        /// Write_data_bleLot instead of Write_data_ble.
        /// </summary>
        private async Task<bool> WriteBufferToSelectedCharacteristicAsynclot(Windows.Storage.Streams.IBuffer buffer)
        {

            if (my_slect_ch_id2 >= 0)
            {
                try
                {
                    using (var cts = new CancellationTokenSource(2 * 1000))
                    {
                        GattWriteResult result = await ble_Characteristics[current_id_test][my_slect_ch_id2].WriteValueWithResultAsync(buffer).AsTask(cts.Token);
                        GattCommunicationStatus status = result.Status;


                        if (status == GattCommunicationStatus.Success)
                        {
                            return true;
                        }
                        else if (status == GattCommunicationStatus.Unreachable)
                        {
                            needrecon_blue = true;
                            System.Console.WriteLine("2res3");
                            return false;
                        }
                        else
                        {
                            needrecon_blue = true;
                            System.Console.WriteLine("2res2");
                            return false;
                        }
                    }

                }
                catch (TaskCanceledException)
                {

                    // Write_data_bleLot comes back into this method, so the "123" write uses the
                    // same characteristic. It is async void and runs alongside the retry below.
                    Write_data_bleLot("123");

                    try
                    {

                        using (var cts = new CancellationTokenSource())
                        {
                            cts.CancelAfter(1000);

                            GattWriteResult result = await ble_Characteristics[current_id_test][my_slect_ch_id2].WriteValueWithResultAsync(buffer).AsTask(cts.Token);
                            GattCommunicationStatus status = result.Status;


                            if (status == GattCommunicationStatus.Success)
                            {
                                return true;
                            }
                            else if (status == GattCommunicationStatus.Unreachable)
                            {
                                needrecon_blue = true;
                                System.Console.WriteLine("2res3");
                                return false;
                            }
                            else
                            {
                                needrecon_blue = true;
                                System.Console.WriteLine("2res2");
                                return false;
                            }
                        }

                    }
                    catch (TaskCanceledException)
                    {

                        StopBleDeviceWatcher();
                        ble_Device.Dispose();
                        await Task.Delay(100);
                        needrecon_blue = true;

                        System.Console.WriteLine("2res3123123");
                        return false;
                    }
                }
                catch (Exception ex) when (ex.HResult == unchecked((int)E_ACCESSDENIED))
                {
                    // HResult 0x80070005 - E_ACCESSDENIED
                    // This usually happens when a device reports that it support writing, but it actually doesn't.
                    System.Console.WriteLine("error");
                }
            }
            return false;
        }

        /// <summary>
        /// Tests whether a file is in use by trying to open it for exclusive read. A missing file
        /// counts as not in use.
        /// </summary>
        static bool IsFileInUse(string fileName)
        {
            // It starts as true, so any exception from the open, not only a sharing conflict,
            // leaves the answer as in use.
            bool inUse = true;

            if (File.Exists(fileName))
            {
                FileStream fs = null;
                try
                {
                    // FileShare.None asks for exclusive access. The open fails if any other handle
                    // to the file is open.
                    fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None);

                    inUse = false;
                }
                catch
                {

                }
                finally
                {
                    if (fs != null)
                        fs.Close();
                }
                // The stream is closed in finally before this returns, so a successful probe does
                // not itself leave the file locked.
                return inUse;//true表示正在使用,false没有使用
            }
            else
            {
                return false;//文件不存在则认为没有使用
            }
        }

        /// <summary>
        /// Runs on the worker thread that testconnectack starts, with the status passed through
        /// Thread.Start as an object. The null check on m_back_connected is done by that caller.
        /// </summary>
        public static void sendconnnectstatus(object status)
        {
            m_back_connected(status);
        }

        /// <summary>
        /// The status is also kept in the static constatus; each thread is handed its own status, so
        /// a second call made before the thread runs does not change the value that gets sent.
        /// </summary>
        public static void testconnectack(string status)
        {
            constatus = status;
            if (m_back_connected != null)
            {
                // Running the host callback on a new thread means testconnectack returns without
                // waiting for it.
                Thread send_thread = new Thread(new ParameterizedThreadStart(sendconnnectstatus));
                send_thread.Start(status);
            }

        }
        /// <summary>
        /// Handles connection-status changes of a BluetoothLEDevice. On Disconnected it logs,
        /// clears ble_connect for a known device, sends a battery query for a VMouse and may
        /// restart scanning. On Connected it stops scanning, matches the device against
        /// id_mouse_save to select current_id_test, and sets ble_connect. needrecon_blue is raised
        /// when the device is not known or no characteristic is stored for it.
        /// </summary>
        private   void CurrentDevice_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
            {
                if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                {
                    // The check is on the ble_Device field, not on the sender. The disconnect
                    // steps are skipped when the current device has no DeviceId.
                    if (ble_Device.DeviceId != null)
                    {
                    System.IO.File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", DateTime.Now + ":" + connected_ble_status + "Device disconnected12321.." + "\n");
                    Thread.Sleep(100);
                    System.IO.File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", DateTime.Now + ":" + "delete sssdd disconnected12321.." + "\n");
                    System.IO.File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", deviceid_success + "deviceid_success.." + "\n");
                    System.IO.File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", sender.DeviceId + "sender.DeviceId.." + "\n");
                    // ble_connect is cleared only when the sender's id is found in
                    // deviceid_success. A disconnect from any other device leaves it as it was.
                    if (deviceid_success.Contains(sender.DeviceId))
                    {
                     
                        ble_connect = false;
                    }
                    if (name_mouse_type == "VMouse")
                        {
                        // The write goes to the characteristic of the current current_id_test
                        // while the device reports Disconnected. Its result is handled by the
                        // write helper's timeout and status paths, not here.
                        Write_data_ble_pelbevex_txt("-$${\"cmd\":\"get_battery_power\"}$$-");

                    }
                    // Together with the 100 ms sleep above, this blocks the thread that raised the
                    // event for about 300 ms before scanning may restart. The restart happens only
                    // when release_ble is set.
                    Thread.Sleep(200);
                        if (release_ble) StartBleDeviceWatcher();

                    }


                }
                else if (sender.ConnectionStatus == BluetoothConnectionStatus.Connected)
                {

                    // Handle connect event here
                    Console.WriteLine("Device connected");
                    // Scanning is stopped on every connect event, before the device id is checked.
                    StopBleDeviceWatcher();
                    System.IO.File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", DateTime.Now + "Device connected12321.." + "\n");
                    System.IO.File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", sender.DeviceId + "Device connected1232.." + "\n");
                    System.IO.File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", deviceid_success + "deviceid_success.." + "\n");
                    // A connected device whose id is not in deviceid_success is not selected. It
                    // only raises needrecon_blue, though ble_connect is still set to true below.
                    if (!deviceid_success.Contains(sender.DeviceId))
                    {
                        needrecon_blue = true;
                    }
                    else
                    {

                        System.IO.File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", sum_deveice_count + "sum_deveice_count.." + "\n");

                        // Linear search over the first sum_deveice_count saved ids. If none equals
                        // sender.DeviceId, current_id_test, id_mouse and name_mouse_type keep
                        // their earlier values.
                        for (int ii = 0; ii < sum_deveice_count; ii++)
                        {
                            System.IO.File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", id_mouse_save[ii] + "sum_deveice_count12.." + "\n");

                            if (id_mouse_save[ii] == sender.DeviceId)
                            {
                                // current_id_test picks the row of ble_Characteristics that every
                                // write helper uses, and name_mouse_type decides which path
                                // Write_data_ble and get_info_thest take. count_service_save is
                                // set to the same index.
                                current_id_test = ii;
                                id_mouse = sender.DeviceId;
                                name_mouse_type = id_mouse_save_type[current_id_test];
                                count_service_save = current_id_test;
                            System.IO.File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", ii + "needrecon_blue.." + "\n");
                            System.IO.File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", ii + "needrecon_blue.." + "\n");

                            break;
                            }
                        }
                        // When no characteristic is stored for this index, the saved device object
                        // for that index becomes ble_Device again and needrecon_blue is set.
                        // initLd2 then starts getService.
                        if (ble_Characteristic[current_id_test] == null)
                        {
                            ble_Device = ble_Device_save[current_id_test];
                            System.IO.File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", current_id_test + "current_id_test.." + "\n");

                            needrecon_blue = true;


                        }

                    }
                    // Set for every Connected event, matched or not.
                    ble_connect = true;


                }
            }

       /// <summary>
       /// Adds to the initStatusFinish delegate chain. Registering the same callback twice makes it
       /// run twice.
       /// </summary>
       public  void setinint_callback( CallbackFunction callback)
        {
            initStatusFinish += callback;

        }

        /// <summary>
        /// Puts a tag in front of the input and passes it to Helper.SayHi. The dynamic cast to
        /// string fails at run time if input is not a string.
        /// </summary>
        public async Task<object> Invoke(dynamic input)
        {

            return Helper.SayHi("Invoke1:" + (string)input);
        }
        public async Task<object> Invoke2(dynamic input)
        {

            return Helper.SayHi("Invoke2:" + (string)input);
        }
        /// <summary>
        /// Returns a fixed string and ignores the input.
        /// </summary>
        public async Task<object> getMsg(object input)
        {

            return "Message";
        }


    /// <summary>
    /// Stores input.callback, which is read through dynamic binding, as the host's command
    /// callback. An input without a callback member fails at run time.
    /// </summary>
    public async Task<object> setBleCMDCallback(dynamic input)
        {
            m_back_cmdget = input.callback;
            return "success";
        }
        public async Task<object> setBleDATACallback(dynamic input)
        {
            m_back_dataget = input.callback;
            return "success";
        }

        /// <summary>
        /// Only Resume and Suspend are logged. Other power modes go through the switch with no
        /// action.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:

                    Console.WriteLine("power Resume" + "\n");

                    break;
                case PowerModes.Suspend:

                    Console.WriteLine("power sleep" + "\n");
                    break;

            }
        }



        /// <summary>
        /// Event callback registered with the SDK in initLd2. Only three event types change
        /// anything. The token event stores data in hs_token_str, the URL-parameter event stores it
        /// in hs_urlparam_str, and the request-token event starts stb_app_get_token_async. Every
        /// other listed case, and the whole third switch, just breaks.
        /// </summary>
        public void Cus_STB_event_callback_func(UInt32 type, string data, UInt32 data_len)
        {
            switch (type)
            {
                case STB_EVET_BLE_TOKEN_ID_TOKEN:
                    // get_info_thest reads hs_token_str. When it is longer than one character, the
                    // device info queries are sent. When it is not, the method counts toward
                    // calling stb_app_start_identify.
                    hs_token_str = data;
                    break;
                case STB_EVET_BLE_TOKEN_ID_URL:
                    break;
                case STB_EVET_BLE_TOKEN_ID_URL_PARAM:
                    hs_urlparam_str = data;
                    break;
                case STB_DYNREG_SUCCESS:
                    break;
                case STB_DYNREG_ID_CHOOSE_ALL:
                    break;
                case STB_DYNREG_ID_MOUSE:
                    break;
                case STB_DYNREG_ID_KEYBOARD:
                    break;
                default:
                    break;

            }
            switch (type)
            {

                case STB_EVET_RS_REQUEST_TOKEN:
                    // The third switch below has no effect for any type, so this call is the last
                    // thing the method does for this event.
                    stb_app_get_token_async();
                    break;
                default:
                    break;
            }
            switch (type)
            {
                case STB_DYNREG_SUCCESS: break;
                case STB_DYNREG_FAIL: break;
                case STB_DYNREG_AT_CID_CRCERR: break;
                case STB_DYNREG_AT_UPGRADE_SUCCESS: break;
                case STB_DYNREG_AT_UPGRADE_RECOVER: break;
                case STB_DYNREG_AT_UPGRADE_FAIL: break;
                case STB_DYNREG_AT_INFO_BATTERY: break;
                case STB_DYNREG_AT_INFO_MAC: break;
                case STB_DYNREG_AT_INFO_BRAND: break;
                case STB_DYNREG_AT_INFO_CPI: break;
                case STB_DYNREG_AT_INFO_CPILIST: break;
                case STB_DYNREG_AT_INFO_VERSION: break;
                case STB_DYNREG_AT_ENTER_DISPATCHER: break;
                case STB_EVET_BOOT_RECEIVEDATA: break;
                case STB_EVET_BOOT_FINISHED: break;
                case STB_EVET_BOOT_CRCERR: break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Registered in initLd2 as the SDK's print callback. Its body is empty, so SDK debug text
        /// is dropped.
        /// </summary>
        public void STB_DebugPrintStr(string str)
        {
        }

        /// <summary>
        /// This returns -1 if len does not match the array length, no characteristic is selected
        /// or the write fails. On success it returns the payload length, not the length of the
        /// framed buffer.
        /// </summary>
        public int STB_SendDataToDevice( byte[] data, UInt32 len)
        {

            // len must equal the array length. Otherwise nothing is sent.
            if (data.Length != len) return -1;

            // The frame is three leading bytes, the payload, three trailing bytes and a final 0,
            // so it is 7 bytes longer than the payload. For example, a 4-byte payload gives an
            // 11-byte frame, and the method returns 4.
            List<byte> frame_bytes = new List<byte>();
            frame_bytes.Add(45);
            frame_bytes.Add(36);
            frame_bytes.Add(36);
            for(int i=0;i<data.Length;i++) frame_bytes.Add(data[i]);
            frame_bytes.Add(36);
            frame_bytes.Add(36);
            frame_bytes.Add(45);
            frame_bytes.Add(0);

            if (my_slect_ch_id2 >= 0)
            {
                // The SDK calls this synchronously, so the write is waited for here and its
                // status decides what the SDK is told.
                GattWriteResult result = ble_Characteristics[current_id_test][my_slect_ch_id2].WriteValueWithResultAsync(frame_bytes.ToArray().AsBuffer()).AsTask().Result;
                // There is no timeout on this write, so .Result blocks the SDK's call until the
                // write completes. A failing status returns -1 without setting needrecon_blue.
                if (result.Status == GattCommunicationStatus.Success) return data.Length;

            }

            return -1;
        }
        /// <summary>
        /// Registers the debug, send and event callbacks and only then calls stb_app_init, so all
        /// three are in place when init runs. It loads the cached device info and reports to the
        /// host through input.callback. The returned "success" only means this method finished; the
        /// real outcome reaches the host through the callback.
        /// </summary>
        public async Task<object> initLd2(dynamic input)
        {

            File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", "STB_Init_Click....\n");
            // Each delegate is kept in a field as well as passed to the SDK, so it stays reachable
            // as long as this object does.
            hs_call_debug_str = STB_DebugPrintStr;
            stb_app_printf_str_register(hs_call_debug_str);

            hs_call_send = STB_SendDataToDevice;
            stb_app_send_data_to_device_register(hs_call_send);

            hs_call_event = Cus_STB_event_callback_func;
            stb_app_event_callback_register(hs_call_event);

            // The SDK callbacks have to be registered before this line for init to have them.
            stb_app_init("YOUR_APP_ID");


            getMouseconfig();

            // m_back_init is set after getMouseconfig and before either branch below calls it.
            m_back_init = input.callback;

            if (ble_connect)
            {
                File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", "init_success....\n");


                // With a connection and nothing to rebuild, success is reported right away. When
                // needrecon_blue is set, getService runs on a new thread, and this method sends no
                // init result on that path.
                if (!needrecon_blue)
                {
                    m_back_init("init_success");
                }
                else
                {
                    File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", "getService12....\n");

                    Thread service_thread = new Thread(new ThreadStart(getService));
                    service_thread.Start();
                }

                Console.WriteLine("回调成功" + "\n");
            }
            else
            {
                File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", "init_fail....\n");
                m_back_init("init_fail");
                Console.WriteLine("回调失败"+"\n");
            }



            return "success";
        }
        /// <summary>
        /// Blocks 600 ms, then asks the connected device for its info in the format its type uses,
        /// and tracks how many calls in a row found no SDK token. name_mouse_type can match at most
        /// one branch. needfresh is set to -1 whatever the type.
        /// </summary>
        public void get_info_thest()
        {

            Thread.Sleep(600);

            if (name_mouse_type == "NMMouse")
            {
                byte[] info_query_1 = new byte[3] { 12, 0, 0 };

                byte[] info_query_2 = new byte[3] { 18, 0, 0 };


                // With a token present the miss counter resets. Without one, the counter grows,
                // and identification starts only when it reaches exactly 2. So misses 1 and 2
                // start it once, misses 3, 4 and later do not, until a token resets the counter.
                if (hs_token_str.Length > 1)
                {
                    get_hs_token_count = 0;
                    File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", name_mouse_type + "get_info_thest12....\n");

                    // Write_data_ble_pelbevex is async void, so the 30 ms sleeps only space out
                    // when the writes start. They do not wait for the writes to finish.
                    Write_data_ble_pelbevex(info_query_1);
                    Thread.Sleep(30);
                    Write_data_ble_pelbevex(info_query_2);
                    Thread.Sleep(30);
                }
                else
                {
                    get_hs_token_count++;
                    if (get_hs_token_count == 2)
                    {
                        stb_app_start_identify();
                    }
                }


            }


            // Six text queries are started 30 ms apart, followed by a 200 ms pause. The token
            // check here needs 3 misses in a row instead of 2, and waits another 500 ms before
            // identification.
            if (name_mouse_type == "VMouse")
            {

                Write_data_ble_pelbevex_txt("-$${\"cmd\":\"get_battery_power\"}$$-");
                Thread.Sleep(30);
                Write_data_ble_pelbevex_txt("-$${\"cmd\":\"get_brand\"}$$-");
                Thread.Sleep(30);
                Write_data_ble_pelbevex_txt("-$${\"cmd\":\"get_CPI\"}$$-");
                Thread.Sleep(30);
                Write_data_ble_pelbevex_txt("-$${\"cmd\":\"get_CPI_list\"}$$-");
                Thread.Sleep(30);
                Write_data_ble_pelbevex_txt("-$${\"cmd\":\"get_MAC\"}$$-");
                Thread.Sleep(30);
                Write_data_ble_pelbevex_txt("-$${\"cmd\":\"get_version\"}$$-");
                Thread.Sleep(200);
                if (hs_token_str.Length > 1)
                {
                    get_hs_token_count = 0;
                }
                else
                {
                    get_hs_token_count++;
                    if (get_hs_token_count == 3)
                    {
                        Thread.Sleep(500);
                        stb_app_start_identify();
                    }
                }

            }
            // Set after both branches, whatever name_mouse_type is.
            needfresh = -1;

            return;
        }

        /// <summary>
        /// Reads six keys from the Information section of filename_config, with null as the
        /// default. Only values that are non-null and non-empty replace the matching info_*_str
        /// field. A missing key keeps the value already in memory.
        /// </summary>
        static void getMouseconfig()
        {

            File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", "getMouseconfig...\n");

            string stinfo_mac = IniFunc.getString("Information", "MAC", null, filename_config);
            string stinfo_bat = IniFunc.getString("Information", "BAT", null, filename_config);
            string stinfo_brand = IniFunc.getString("Information", "BRAND", null, filename_config);
            string stinfo_cpi = IniFunc.getString("Information", "CPI", null, filename_config);
            string stinfo_cpilist = IniFunc.getString("Information", "CPILIST", null, filename_config);
            string stinfo_version = IniFunc.getString("Information", "VER", null, filename_config);
            if (stinfo_mac != null && stinfo_mac.Length > 0)
            {
                File.AppendAllText(Application.UserAppDataPath + "\\logbledebug.txt", stinfo_mac + "getMouseconfig...\n");
                info_mac_str = stinfo_mac;
            }
            if (stinfo_bat != null && stinfo_bat.Length > 0) info_bat_str = stinfo_bat;
            if (stinfo_brand != null && stinfo_brand.Length > 0) info_brand_str = stinfo_brand;
            if (stinfo_cpi != null && stinfo_cpi.Length > 0) info_cpi_str = stinfo_cpi;
            if (stinfo_cpilist != null && stinfo_cpilist.Length > 0) info_cpilist_str = stinfo_cpilist;
            if (stinfo_version != null && stinfo_version.Length > 0) info_version_str = stinfo_version;

        }
        /// <summary>
        /// Writes each info field back under the same keys that getMouseconfig reads, skipping
        /// fields that are empty.
        /// </summary>
        private static  void saveMouseConfig()
        {
            if (info_mac_str.Length > 0) IniFunc.writeString("Information", "MAC", info_mac_str, filename_config);
            if (info_bat_str.Length > 0) IniFunc.writeString("Information", "BAT", info_bat_str, filename_config);
            if (info_brand_str.Length > 0) IniFunc.writeString("Information", "BRAND", info_brand_str, filename_config);
            if (info_cpi_str.Length > 0) IniFunc.writeString("Information", "CPI", info_cpi_str, filename_config);
            if (info_cpilist_str.Length > 0) IniFunc.writeString("Information", "CPILIST", info_cpilist_str, filename_config);
            if (!string.IsNullOrEmpty(info_version_str)) IniFunc.writeString("Information", "VER", info_version_str, filename_config);


            // PID and SECPID depend on whether the CPI and CPILIST fields are set, not on
            // rs_pid_str or rs_secret_str themselves.
            if (info_cpi_str.Length > 0) IniFunc.writeString("Information", "PID", rs_pid_str, filename_config);
            if (info_cpilist_str.Length > 0) IniFunc.writeString("Information", "SECPID", rs_secret_str, filename_config);

        }
        /// <summary>
        /// Stores the host callback. If rs_password_str is longer than 3 characters, it calls
        /// thisLotLogin_rs first. It then reports "true" when rs_token_str is longer than 3
        /// characters and "false" otherwise. For example, a 4-character token gives "true" and a
        /// 3-character one gives "false".
        /// </summary>
        public async Task<object> freshToken(dynamic input)
        {


            m_back_freshToken = input.callback;
            // thisLotLogin_rs is not awaited, and the token check below runs as soon as it
            // returns.
            if (rs_password_str.Length > 3) thisLotLogin_rs();
            if (rs_token_str.Length > 3) m_back_freshToken("true");
            else m_back_freshToken("false");
            return "success";
        }


        /// <summary>
        /// Applies the same token-length test as freshToken, "true" above 3 characters, but does
        /// not try to log in first.
        /// </summary>
        public async Task<object> getDeviceAuthStatus(dynamic input)
        {

            m_back_getAuthStatus = input.callback;
            if (rs_token_str.Length > 3) m_back_getAuthStatus("true");
            else m_back_getAuthStatus("false");

            return "success";
        }
    }
    }
