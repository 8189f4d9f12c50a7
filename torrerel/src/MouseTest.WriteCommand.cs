/*
 * Writes a caller-supplied buffer to a Bluetooth LE GATT characteristic held in the shared static
 * tables of MouseTest and reports the outcome as a bool. The three methods differ mainly in which
 * characteristic of the service row chosen by count_service_save they write to: the slot at
 * my_slect_ch_id2, slot 0, or slot 3. Each first requires the static ble_Characteristic to be set,
 * so it must be assigned before any write. A write counts as done only when the GATT status is
 * Success. Invalid-PDU, write-not-permitted and access-denied HResults become false, and any other
 * exception reaches the caller.
 */
using System;
using System.Collections.Concurrent;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace torrerel
{
    public partial class MouseTest : Form
    {
        
        /// <summary>
        /// The target slot is read from my_slect_ch_id2 at call time, so whatever index was last
        /// stored there decides which characteristic receives the bytes.
        /// </summary>
        public async Task<bool> Write_Command_Async(IBuffer buffer) {
            System.Console.WriteLine("正在写入3345");
           
            // This check only logs which case applies; the early return is made by the second
            // check below.
            if (MouseTest.ble_Characteristic == null) {

                System.Console.WriteLine("没有成功赋值123");
            }
            else {
                System.Console.WriteLine("成功赋值123");
            }
            if (MouseTest.ble_Characteristic == null) {
                System.Console.WriteLine("正在写入3349");
                return false;
            }
            System.Console.WriteLine("正在写入3346");
            try {
                // The jagged lookup picks the service row count_service_save first, then the
                // characteristic inside it; ble_Characteristic is only tested above and is not the
                // object written here.
                GattWriteResult writeResult = await MouseTest.ble_Characteristics[MouseTest.count_service_save][MouseTest.my_slect_ch_id2].WriteValueWithResultAsync(buffer);
                System.Console.WriteLine("正在写入3347");
                // A reply other than Success, such as Unreachable or ProtocolError, returns false
                // without throwing.
                if (writeResult.Status != GattCommunicationStatus.Success) {
                    System.Console.WriteLine($"写入失败: {writeResult.Status}");
                    return false;
                }
                System.Console.WriteLine("写入成功");
                return true;
            }
            catch (Exception e) when (e.HResult == (int)E_BLUETOOTH_ATT_INVALID_PDU) {
                // Reached only for an invalid-PDU HResult; the when filters let every other
                // exception pass to the caller unchanged.
                System.Console.WriteLine("系统错误 "+e.Message);
                return false;
            }
            catch (Exception e) when ((e.HResult == (int)E_BLUETOOTH_ATT_WRITE_NOT_PERMITTED) || (e.HResult == (int)E_ACCESSDENIED)) {
                // Write-not-permitted and access-denied are grouped, so the caller gets the same
                // false for both and cannot tell them apart.
                System.Console.WriteLine("系统错误 "+e.Message);
                return false;
            }
           
        }
        /// <summary>
        /// Same flow as Write_Command_Async, but the characteristic index is fixed at 0 instead of
        /// taken from my_slect_ch_id2.
        /// </summary>
        public async Task<bool> Write_Command_Async2(IBuffer buffer)
        {
            System.Console.WriteLine("正在写入3345");
            

            if (MouseTest.ble_Characteristic == null) {

                System.Console.WriteLine("没有成功赋值123");
            }
            else {
                System.Console.WriteLine("成功赋值123");
            }
            if (MouseTest.ble_Characteristic == null) {
                System.Console.WriteLine("正在写入3349");
                return false;
            }
            System.Console.WriteLine("正在写入3346");
            try {
                GattWriteResult writeResult = await MouseTest.ble_Characteristics[MouseTest.count_service_save][0].WriteValueWithResultAsync(buffer);
                
                System.Console.WriteLine("正在写入3347");
                if (writeResult.Status != GattCommunicationStatus.Success)
                {
                    System.Console.WriteLine($"写入失败: {writeResult.Status}");
                    return false;
                }
                System.Console.WriteLine("写入成功");
                return true;
            }
            catch (Exception e) when (e.HResult == (int)E_BLUETOOTH_ATT_INVALID_PDU) {
                System.Console.WriteLine("系统错误 " + e.Message);
                return false;
            }
            catch (Exception e) when ((e.HResult == (int)E_BLUETOOTH_ATT_WRITE_NOT_PERMITTED) || (e.HResult == (int)E_ACCESSDENIED)) {
                System.Console.WriteLine("系统错误 " + e.Message);
                return false;
            }

        }

        /// <summary>
        /// Skips the progress logging of the other two and writes to index 3, so the selected
        /// service row must hold at least four characteristics.
        /// </summary>
        public async Task<bool> Write_Command_Async3(IBuffer buffer)
        {
            
            if (MouseTest.ble_Characteristic == null)
            {
                 
                return false;
            }
            try {
                // With a row of three or fewer entries this lookup throws, and neither filter
                // below catches it.
                GattWriteResult writeResult = await MouseTest.ble_Characteristics[MouseTest.count_service_save][3].WriteValueWithResultAsync(buffer);

                if (writeResult.Status != GattCommunicationStatus.Success) {
                    System.Console.WriteLine($"写入失败: {writeResult.Status}");
                    return false;
                }
                System.Console.WriteLine("写入成功");
                return true;
            }
            catch (Exception e) when (e.HResult == (int)E_BLUETOOTH_ATT_INVALID_PDU) {
                System.Console.WriteLine("系统错误 " + e.Message);
                return false;
            }
            catch (Exception e) when ((e.HResult == (int)E_BLUETOOTH_ATT_WRITE_NOT_PERMITTED) || (e.HResult == (int)E_ACCESSDENIED)) {
                System.Console.WriteLine("系统错误 " + e.Message);
                return false;
            }

        }

    }
}
