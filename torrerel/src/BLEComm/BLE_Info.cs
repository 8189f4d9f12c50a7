/*
 * Holds the handles for one BLE device and turns raw GATT characteristic values into display
 * strings. FormatValueByPresentation picks a decoding from the characteristic's presentation
 * format descriptor. When there is no descriptor it falls back to dash-separated hex. The two name
 * helpers build log labels from UUIDs.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using Windows.Security.Cryptography;
using System;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;

namespace BLEComm
{
    /// <summary>
    /// Groups per-device state in a value type, so assigning a BLE_Info copies its fields, while
    /// the WinRT handles inside still refer to the same device, service and characteristic objects.
    /// </summary>
    public struct BLE_Info
    {//存储设备信息的变量
        public string DeviceName;//名称
        public DeviceInformation DeviceInfo;//设备信息
        public DeviceAccessStatus ConnectFlag;
        public BluetoothLEDevice BluetoothLeDevice;//BLE设备
        public GattDeviceService Service;
        public GattCharacteristic Characteristic;
        public bool m_bConnect;
        public GattPresentationFormat Presentation;
        //格式格式解析
        public static bool FormatValueByPresentation(IBuffer buffer,
         GattPresentationFormat format, out string result)
        {
            //在正式开始解析之前，我们必须知道传送过来的数据是如何编码的，格式描述符便是用于描述如何解析数据的。
            var reader = DataReader.FromBuffer(buffer);
            // UTF-8
            if (format != null)
            {
                // The method returns true with a decoded value, or false with an error text in
                // result. A null format skips every branch and goes straight to the hex conversion
                // at the end.
                if (format.FormatType == GattPresentationFormatTypes.Utf8)
                {
                    try
                    {
                        result = reader.ReadString(buffer.Length);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        result = "(error: Invalid UTF-8)";
                        return false;
                    }
                }
                else if (format.FormatType == GattPresentationFormatTypes.Boolean)
                {
                    try
                    {
                        // With an empty buffer this branch sets nothing and falls through to the
                        // hex conversion at the end, which returns true.
                        if (buffer.Length >= sizeof(byte))
                        {
                            result = DataReader.FromBuffer(buffer).ReadByte().ToString();
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        result = "(error: Invalid Boolean)";
                        return false;
                    }
                }
                else if (format.FormatType == GattPresentationFormatTypes.UInt2)
                {
                    try
                    {
                        // As with Boolean, an empty buffer leaves this branch without a result and
                        // ends in the hex conversion below.
                        if (buffer.Length >= sizeof(byte))
                        {
                            result = reader.ReadByte().ToString();
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        result = "(error: Invalid UInt2)";
                        return false;
                    }
                }
                else
                {
                    // Every other format type is read as an unsigned 16-bit integer from the first
                    // two bytes. For example, bytes 34 12 give 0x1234 = 4660. A one-byte buffer
                    // returns false with "Only has 1 bytes, expected 2".
                    uint numBytesRequired = 2u;
                    if (buffer.Length >= numBytesRequired)
                    {
                        // GATT values are little-endian.
                        reader.ByteOrder = ByteOrder.LittleEndian;
                        result = reader.ReadUInt16().ToString();
                        return true;
                    }
                    else
                    {
                        result = "(error: Only has " + buffer.Length + " bytes, expected " + numBytesRequired + ")";
                        return false;
                    }
                }
            }//16进制数据转字符串
            // Reached when format is null or a Boolean/UInt2 buffer is empty. For example, bytes
            // 0x01 0xA2 become "01-A2".
            result = System.BitConverter.ToString(CryptographicBuffer.CopyToByteArray(buffer));
            return true;
        }

        /// <summary>
        /// The service's name for the log: its uuid.
        /// </summary>
        public static string GetServiceName(GattDeviceService service)
        {
            return "Service: " + service.Uuid;
        }

        /// <summary>
        /// The characteristic's name for the log: its uuid.
        /// </summary>
        public static string GetCharacteristicName(GattCharacteristic characteristic)
        {
            return "Characteristic: " + characteristic.Uuid;
        }
    }//BLE信息

}
