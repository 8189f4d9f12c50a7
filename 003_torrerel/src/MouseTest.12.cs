// The AI characteristics (GAPS.md, 003): button and voice frames to the host's command and data callbacks, sorted
// as 001's handler of the same name does (128 bytes: voice, 16 bytes: a button, others ignored), voice decoded and
// batched as 002's TransfersThread does for USB.
using System;
using System.Threading;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;

namespace torrerel
{
    public partial class MouseTest
    {
        static int count_send_sbc = 0;

        /// <summary>
        /// The NMMouse data characteristic: a 128-byte frame is one IMA-ADPCM block (496 bytes of PCM), ten to a batch
        /// in s13_sum. A 16-byte frame is a button: its hex is mapped as Characteristic_ValueChanged maps the control
        /// characteristic's and goes to sendcmdth. After releaseLd2 (ble_Characteristic null) frames are dropped, as
        /// in 001's handler.
        /// </summary>
        private void Characteristic_ValueChangedAI(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            if (ble_Characteristic == null)
                return;
            byte[] data = CryptographicBuffer.CopyToByteArray(args.CharacteristicValue), pcm = new byte[496];
            if (data.Length == 128)
            {
                onDataGetInfo(data);
                adpcm_decoder(data, ref pcm[0]);
                Array.Copy(pcm, 0, s13_sum, count_send_data * 496, 496);
                if (++count_send_data == 10)
                    senddatabatch(s13_sum, ref count_send_data);
            }
            if (data.Length == 16)
            {
                onCmdGetInfo(data);
                cmd_hexstring = BitConverter.ToString(data).Replace("-", "");
                map_cmd_hexstring();
                new Thread(sendcmdth).Start();
            }
        }

        /// <summary>
        /// The VMouse characteristic at my_slect_ch_id1: a 128-byte frame holds four 32-byte SBC frames (256 bytes of
        /// PCM each), twenty to a batch in s12_sum; other frames as on the NMMouse.
        /// </summary>
        private void Characteristic_ValueChangedAI_zh(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            byte[] data = CryptographicBuffer.CopyToByteArray(args.CharacteristicValue), frame = new byte[32], pcm = new byte[256];
            if (data.Length != 128 || ble_Characteristic == null)
            {
                Characteristic_ValueChangedAI(sender, args);
                return;
            }
            onDataGetInfo(data);
            for (int i = 0; i < 128; i += 32)
            {
                Array.Copy(data, i, frame, 0, 32);
                Sbc_decoder(frame, ref pcm[0]);
                Array.Copy(pcm, 0, s12_sum, count_send_sbc * 256, 256);
                if (++count_send_sbc == 20)
                    senddatabatch(s12_sum, ref count_send_sbc);
            }
        }

        /// <summary>A full batch goes to the data callback as Base64 on a thread of its own (dropped while the last one is
        /// still on its way); the next batch starts at the buffer's start.</summary>
        private void senddatabatch(byte[] sum, ref int count)
        {
            count = 0;
            data_pcm_base64 = Convert.ToBase64String(sum);
            if (m_back_dataget != null && !data_deal)
            {
                data_deal = true;
                new Thread(senddatapcm).Start();
            }
        }
    }
}
