// The AI characteristics of the two mice: command and voice frames to the host's command and data callbacks,
// sorted as AIMOUSE's handler of the same name does (128 bytes: voice, 16 bytes: a command, others ignored), voice
// decoded and batched as elecUSBMouse's TransfersThread does for USB.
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
        /// in adpcm_batch. A 16-byte frame is a command: its hex goes to sendcmdth as it comes. After releaseLd2
        /// (ble_Characteristic null) frames are dropped, as in AIMOUSE's handler.
        /// </summary>
        private void Characteristic_ValueChangedAI(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            if (ble_Characteristic == null)
            {
                return;
            }
            byte[] data;
            CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out data);
            if (data.Length == 128)
            {
                byte[] pcm = new byte[496];
                onDataGetInfo(data);
                adpcm_decoder(data, ref pcm[0]);
                Array.Copy(pcm, 0, adpcm_batch, count_send_data * 496, 496);
                count_send_data += 1;
                if (count_send_data == 10)
                {
                    count_send_data = 0;
                    senddatabatch(adpcm_batch);
                }
            }
            if (data.Length == 16)
            {
                onCmdGetInfo(data);
                cmd_hexstring = BitConverter.ToString(data).Replace("-", "");
                Thread stepthread = new Thread(sendcmdth);
                stepthread.Start(cmd_hexstring);
            }
        }

        /// <summary>
        /// The VMouse characteristic at my_slect_ch_id1: a 128-byte frame holds four 32-byte SBC frames (256 bytes of
        /// PCM each), twenty to a batch in sbc_batch; other frames as on the NMMouse.
        /// </summary>
        private void Characteristic_ValueChangedAI_zh(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            byte[] data;
            CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out data);
            if (data.Length != 128 || ble_Characteristic == null)
            {
                Characteristic_ValueChangedAI(sender, args);
                return;
            }
            onDataGetInfo(data);
            byte[] frame = new byte[32];
            byte[] pcm = new byte[256];
            for (int i = 0; i < 128; i += 32)
            {
                Array.Copy(data, i, frame, 0, 32);
                Sbc_decoder(frame, ref pcm[0]);
                Array.Copy(pcm, 0, sbc_batch, count_send_sbc * 256, 256);
                count_send_sbc += 1;
                if (count_send_sbc == 20)
                {
                    count_send_sbc = 0;
                    senddatabatch(sbc_batch);
                }
            }
        }

        /// <summary>
        /// A full batch goes to the data callback as Base64 on a thread of its own (dropped while the last one is
        /// still on its way).
        /// </summary>
        private void senddatabatch(byte[] sum)
        {
            data_pcm_base64 = Convert.ToBase64String(sum);
            if (m_back_dataget != null && !data_deal)
            {
                data_deal = true;
                Thread send_thread = new Thread(senddatapcm);
                send_thread.Start();
            }
        }
    }
}
