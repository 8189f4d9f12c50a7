/*
 * Finds the mouse's HID collections through CyUSB, moves reports to and from them, and turns the
 * main input stream into commands and audio. The two GetConnectedDevices methods pick one
 * collection per vendor/product pair and store it in the shared static handles that the Receive
 * and Send helpers use. The attach and remove handlers update have_hid and the connection flags
 * around those handles. TransfersThread loops on ReceiveUSBData until a read returns nothing and
 * parses each report by type_mouse. It publishes device details into the info_* fields, rewrites
 * recognised button reports into a fixed command string, and hands commands and base64 PCM to
 * callbacks on new threads.
 */
using CyUSB;
using NAudio.Wave;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace elecUSBMouse
{
	public partial class MOUSEUSB
	{
		/// <summary>
		/// Scans both device lists for VID_LANRALIN. A match in usbDevices_back whose path holds
		/// "col06" becomes myHidDeviceInfo, and a "col06" match in usbDevices becomes myHidDevice.
		/// type_mouse is set to 4, and deviceIndex ends as the index of the last match scanned,
		/// taken from usbDevices if it has one.
		/// </summary>
		private static void GetConnectedDevices_AOC()
		{
			string pathcol = "col06";
			foreach (USBDevice item in usbDevices_back)
			{
				if (item.VendorID == VID_LANRALIN)
				{
					type_mouse = 4;
					deviceIndex = usbDevices_back.DeviceIndex(item);
					if (item.Path != null)
					{
						// The collection tag is searched inside the full device path with IndexOf,
						// so any path containing the tag matches.
						if (item.Path.IndexOf(pathcol) > -1)
                        {
							// The casts to object compare references, so the old handle is
							// disposed only when a different device object replaces it; rescanning
							// the same instance keeps it open.
							if ((object)myHidDeviceInfo != null && (object)myHidDeviceInfo != item)
							{
								myHidDeviceInfo.Dispose();
							}
							myHidDeviceInfo = (item as CyHidDevice);
						}
					}
				}
			}
			foreach (USBDevice item2 in usbDevices)
			{
				if (item2.VendorID == VID_LANRALIN)
				{
					type_mouse = 4;
					deviceIndex = usbDevices.DeviceIndex(item2);
					// have_hid becomes 2 on any vendor match here, even when no path holds "col06"
					// and myHidDevice keeps its earlier value.
					have_hid = 2;
					if (item2.Path != null)
					{
						if (item2.Path.IndexOf(pathcol) > -1)
						{
							myHidDevice=(item2 as CyHidDevice);
						}
					}
				}
			}
		}
		/// <summary>
		/// Runs the same two-list scan for five vendor/product pairs, each of which fixes the
		/// wanted collection as "col01" or "col02". A path match in usbDevices_back sets
		/// myHidDeviceback and one in usbDevices sets myHidDevice. Only the latter marks the mouse
		/// as type 3 with have_hid 2.
		/// </summary>
		private static void GetConnectedDevices_by()
		{
			// pathcol carries over between iterations and between the two loops, but every device
			// that passes the pair test overwrites it before it is used.
			string pathcol="col01";
			foreach (USBDevice item in usbDevices_back)
			{
				if ((item.VendorID==VID_by&&item.ProductID==PID_by)||(item.VendorID==VID_by1&&item.ProductID==PID_by1) || ( item.VendorID == VID_by2  && item.ProductID == PID_by2)||(item.VendorID == VID_by3  && item.ProductID == PID_by3)||(item.VendorID == VID_by4  && item.ProductID == PID_by4))
				{
					if (item.VendorID == VID_by  && item.ProductID == PID_by)
					{
                        pathcol = "col01";
					}
					if (item.VendorID == VID_by1  && item.ProductID == PID_by1)
					{
                        pathcol = "col02";
					}
					if (item.VendorID == VID_by2 && item.ProductID == PID_by2)
					{
                        pathcol = "col01";
					}
					if (item.VendorID == VID_by3 && item.ProductID == PID_by3)
					{
                        pathcol = "col02";
					}
					if (item.VendorID == VID_by4 && item.ProductID == PID_by4)
					{
						pathcol="col02";
					}
					File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", pathcol + "keytest....\n");
					deviceIndex = usbDevices_back.DeviceIndex(item);
					if (item.Path != null)
					{
						if (item.Path.IndexOf(pathcol) > -1)
						{
							if ((object)myHidDeviceback != null && (object)myHidDeviceback != item)
							{
								myHidDeviceback.Dispose();
							}
							myHidDeviceback = (item as CyHidDevice);
						}
					}
				}
			}
			foreach (USBDevice item2 in usbDevices)
			{
				if ((item2.VendorID == VID_by && item2.ProductID == PID_by) || (item2.VendorID == VID_by1 && item2.ProductID == PID_by1) || (item2.VendorID == VID_by2  && item2.ProductID == PID_by2) || (item2.VendorID == VID_by3 && item2.ProductID == PID_by3) || (item2.VendorID == VID_by4 && item2.ProductID == PID_by4))
				{
					if (item2.VendorID == VID_by && item2.ProductID == PID_by)
					{
						pathcol = "col01";
					}
					if (item2.VendorID == VID_by1 && item2.ProductID == PID_by1)
					{
						pathcol = "col02";
					}
					if (item2.VendorID == VID_by2 && item2.ProductID == PID_by2)
					{
						pathcol = "col01";
					}
					if (item2.VendorID == VID_by3 && item2.ProductID == PID_by3)
					{
						pathcol = "col02";
					}
					if (item2.VendorID == VID_by4 && item2.ProductID == PID_by4)
					{
						pathcol = "col02";
					}
					deviceIndex = usbDevices.DeviceIndex(item2);
					if (item2.Path != null)
					{
						if (item2.Path.IndexOf(pathcol) > -1)
						{
							if ((object)myHidDevice != null && (object)myHidDevice != item2)
							{
								myHidDevice.Dispose();
							}
							myHidDevice = (item2 as CyHidDevice);
							// Unlike the LANRALIN scan, type_mouse and have_hid change only when
							// the wanted collection is found, not on a bare vendor match.
							type_mouse =3;
							have_hid = 2;
						}
					}
				}
			}
		}
		/// <summary>
		/// Only logs and raises startevent_add; no handle is opened here, and the VID/PID test just
		/// prints.
		/// </summary>
		private static void UsbDevices_DeviceAttached(object sender, EventArgs e)
		{
			USBEventArgs uSBEventArgs = e as USBEventArgs;
			Console.WriteLine("usb add123....");
			File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", uSBEventArgs.VendorID + "UsbDevices_DeviceAttached..\n");
			startevent_add = true;
			if (uSBEventArgs.VendorID == VID && uSBEventArgs.ProductID == PID)
			{
				Console.WriteLine("usb add 789....");
			}
		}
		/// <summary>
		/// Ignores removals while type_mouse is 7. For the listed vendor IDs it ends the stb_app
		/// session when hs_type is set. While have_hid is 2 it drops to have_hid 1, sets
		/// statsu_connetc_usb to 3 and reports "connected_fail". Because have_hid then leaves 2, a
		/// second removal event for another collection of the same device skips that block.
		/// </summary>
		private static void UsbDevices_DeviceRemoved(object sender, EventArgs e)
		{
			USBEventArgs uSBEventArgs = e as USBEventArgs;
			if (type_mouse == 7)
			{
				return;
			}
			if (uSBEventArgs.VendorID == VID||uSBEventArgs.VendorID == VID_tlw || uSBEventArgs.VendorID ==VID_by || uSBEventArgs.VendorID == VID_by2 || uSBEventArgs.VendorID==VID_LANRALIN || uSBEventArgs.VendorID==VID_YX || uSBEventArgs.VendorID==VID_zh )
			{
				File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", have_hid + "have_hid..\n");
				if (hs_type)
				{
					hs_token_str = "";
					hs_urlparam_str = "";
					stb_app_deinit();
				}
				if (have_hid == 2)
				{
					have_hid = 1;
					statsu_connetc_usb = 3;
					File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "UsbDevices_DeviceRemoved 123123..\n");
                    if (m_back_usbaddremove != null)
                    {
						testconnectack("connected_fail");
                    }
					// Only LANRALIN removals clear all three handles here. For other vendors the
					// handles stay set, and the reader threads stop once their next read returns
					// 0.
					if (uSBEventArgs.VendorID == VID_LANRALIN )
					{
						myHidDevice = null;
						myHidDeviceback = null;
						myHidDeviceInfo = null;
					}
					File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", uSBEventArgs.VendorID + "UsbDevices_DeviceRemoved1231..\n");
				}
			}
		}
		/// <summary>
		/// Reads one input report from myHidDevice and calls ReadInput once more if the first call
		/// fails. It returns Inputs.RptByteLen, or 0 when there is no handle or both reads fail;
		/// that 0 is what ends TransfersThread. On success it copies RptByteLen - 1 bytes from
		/// report byte 0, so data must hold at least that many. Example: RptByteLen 65 returns 65
		/// and fills data[0..63].
		/// </summary>
		public int ReceiveUSBData(byte[] data)
		{
			int num = 0;
			if((object)myHidDevice!=null)
			{
				if (myHidDevice.ReadInput())
				{
					num = myHidDevice.Inputs.RptByteLen;
					if (num > 0)
					{
						for (int i = 0; i < num - 1; i++)
						{
							data[i] = myHidDevice.Inputs.DataBuf[i];
						}
					}
				}
				else if (myHidDevice.ReadInput())
				{
					num = myHidDevice.Inputs.RptByteLen;
					if (num > 0)
					{
						for (int j = 0; j < num - 1; j++)
						{
							data[j] = myHidDevice.Inputs.DataBuf[j];
						}
					}
				}
			}
			return num;
		}
		/// <summary>
		/// Uses the same read-and-retry as ReceiveUSBData, but on myHidDeviceInfo; its 0 result
		/// ends TransfersThreadInfo.
		/// </summary>
		public static int ReceiveUSBDataInfo(byte[] data)
		{
			int result = 0;
			if ((object)myHidDeviceInfo != null)
			{
				if (myHidDeviceInfo.ReadInput())
				{
					result = myHidDeviceInfo.Inputs.RptByteLen;
					if (result > 0)
					{
						for (int i = 0; i < result - 1; i++)
						{
							data[i] = myHidDeviceInfo.Inputs.DataBuf[i];
						}
					}
				}
				else if (myHidDeviceInfo.ReadInput())
				{
					result = myHidDeviceInfo.Inputs.RptByteLen;
					if (result > 0)
					{
						for (int j = 0; j < result - 1; j++)
						{
							data[j] = myHidDeviceInfo.Inputs.DataBuf[j];
						}
					}
				}
			}
			return result;
		}
		/// <summary>
		/// The output report ID goes in DataBuf[0] and data lands at DataBuf[1..length], so length
		/// may be at most DataBuf.Length - 1. Bytes past length are not cleared here. Returns false
		/// when there is no handle.
		/// </summary>
		public bool SendUSBData(byte[] data, int length)
		{
			bool result = false;
			if ((object)myHidDevice != null)
			{
				myHidDevice.Outputs.DataBuf[0] = myHidDevice.Outputs.ID;
				for (int i = 0; i < length; i++)
				{
					myHidDevice.Outputs.DataBuf[i + 1] = data[i];
				}
				result = myHidDevice.WriteOutput();
			}
			return result;
		}
		/// <summary>
		/// Writes a full 65-byte report on myHidDeviceInfo. The loop starts at index 0, so data[0]
		/// fills the report-ID slot (0 when length is 0), and every byte from length onward is
		/// zeroed. Example: length 3 sends data[0], data[1] and data[2], then 62 zero bytes.
		/// </summary>
		public static bool SendUSBDataInfo(byte[] data, int length)
		{
			bool result = false;
			if ((object)myHidDeviceInfo != null)
			{
				myHidDeviceInfo.Outputs.DataBuf[0] = myHidDeviceInfo.Outputs.ID;
				for (int i = 0; i < 65; i++)
				{
					if (i < length)
					{
						myHidDeviceInfo.Outputs.DataBuf[i] = data[i];
					}
					else
					{
						myHidDeviceInfo.Outputs.DataBuf[i] = 0;
					}
				}
				result = myHidDeviceInfo.WriteOutput();
			}
			return result;
		}
		/// <summary>
		/// Works like SendUSBDataInfo but on myHidDeviceback. The report is 9 bytes when type_mouse
		/// is 3 and 65 otherwise, and data beyond that size is not sent. Example: type 3 with
		/// length 4 sends four data bytes and five zeros.
		/// </summary>
		public static bool SendUSBDataback(byte[] data, int length)
		{
			bool result = false;
			if ((object)myHidDeviceback != null)
			{
				myHidDeviceback.Outputs.DataBuf[0] = myHidDeviceback.Outputs.ID;
				int num = 65;
				if(type_mouse==3)
				{
					num=9;
				}
				for (int i = 0; i < num; i++)
				{
					if (i < length)
					{
						myHidDeviceback.Outputs.DataBuf[i] = data[i];
					}
					else
					{
						myHidDeviceback.Outputs.DataBuf[i] = 0;
					}
				}
				result = myHidDeviceback.WriteOutput();
			}
			return result;
		}
		/// <summary>
		/// Takes object so it can serve as a ParameterizedThreadStart; the command callback
		/// therefore runs on the new thread and never blocks the read loop.
		/// </summary>
		public void sendcmdth(object cmd)
		{
			if (m_back_cmdget != null)
			{
				m_back_cmdget.Invoke(cmd);
			}
		}
		/// <summary>
		/// NAudio exceptions are logged and swallowed, so a failed start never reaches the caller;
		/// the same holds for stoprecord.
		/// </summary>
		public void startrecord()
        {
			try
			{
				if (waveSource != null)
				{
					waveSource.StartRecording();
				}
			}
			catch
			{
				File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "error startrec...\n");
				Console.WriteLine("StartRecording……");
			}
		}
		public void stoprecord()
		{
			try
			{
				if (waveSource != null)
				{
					waveSource.StopRecording();
				}
			}
			catch
			{
				File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "error stoprec...\n");
				Console.WriteLine("StopRecording……");
			}
		}

		/// <summary>
		/// Runs until bRunning is cleared or a read returns 0. The shared counters declared before
		/// the loop carry partial JSON, SDK packets and audio frames from one report to the next.
		/// Each report is read into a cleared 100-byte array. Only its first 32 bytes become the
		/// hex string text that the pattern tests search. cmd_hexstring starts as a copy of text,
		/// and later branches may replace it with a fixed command string.
		/// </summary>
		public void TransfersThread()
		{
			byte[] array = new byte[100];
			// Audio buffer sizes: one 32-byte SBC frame decodes to 256 PCM bytes, and four frames
			// fill sbc_batch. Four 32-byte ADPCM frames (128 bytes) decode to 496 PCM bytes, and
			// ten such blocks fill adpcm_batch's 4960 bytes.
			byte[] sbc_pcm = new byte[256];
			byte[] sbc_frame = new byte[32];
			byte[] adpcm_batch = new byte[4960];
			byte[] adpcm_frames = new byte[128];
			byte[] sbc_batch = new byte[1024];
			byte[] json_buf = new byte[200];
			byte[] sdk_buf = new byte[200];
			byte[] adpcm_pcm = new byte[496];
			// lastindex counts the bytes held in sdk_buf and lastindex_bt the bytes held in
			// json_buf. lastindex_adpcm is the slot for the next audio frame and is shared by the
			// SBC and ADPCM paths.
			int lastindex= 0;
			int lastindex_bt=0;
			int lastindex_adpcm = 0;
			while (bRunning)
			{
				Array.Clear(array, 0, array.Length);
				int num = ReceiveUSBData(array);
				if (num == 0)
				{
					break;
				}
				byte[] report_head = new byte[32];
				// Pattern tests and Substring offsets below see only these 32 bytes, which is 64
				// hex characters, so every offset used on text must end within that length.
				Array.Copy(array, 0, report_head, 0, 32);
				string text = BitConverter.ToString(report_head).Replace("-", "");
				cmd_hexstring = text;
				// Type 7 tells info reports apart by which bytes are zero. A nonzero byte 2 with
				// bytes 3 to 5 zero carries a two-character brand at characters 1 and 2. Zeros at
				// bytes 2 to 4 mean byte 1 is the battery value, e.g. byte 1 = 0x5A gives "90".
				// The two tests disagree on byte 2, so they never both fire.
				if (type_mouse == 7)
				{
                    var report_text = System.Text.Encoding.Default.GetString(array);
					if (array[2] != 0 && array[3]==0 && array[4] ==0 && array[5] ==0 )
                    {
						string brand_text =report_text.Substring(1,2);
						Console.WriteLine(brand_text);
						info_brand_str=brand_text;
						File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", info_brand_str + "robinfo_brand_str...\n");
					}
					if (array[2] ==0 &&  array[3] ==0 && array[4]==0)
					{
						
						int battery = array[1];
						Console.WriteLine(battery.ToString());
						info_bat_str = battery.ToString();
						File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", info_bat_str + "robinfo_bat_str...\n");
						
                    }
					// Version bytes 9, 10 and 11 are joined with dots, e.g. 1, 2, 3 gives "1.2.3",
					// and reports whose byte 9 is 0 are skipped. The Replace changes only text;
					// cmd_hexstring is not affected.
					if (text.Contains("EFAA080002E100E3") && array[9]!=0)
					{
						int yearp= array[9];
						int monthp= array[10];
						int dayp= array[11];
						string version_text=yearp.ToString()+"."+monthp.ToString()+"."+dayp.ToString();
						Console.WriteLine(version_text);
						info_version_str=version_text;
						text=text.Replace("EFAA080002E100E3", "version");

					}
					// The MAC is read as characters 7 to 18 of the report decoded as text, 12
					// characters in all.
					if (text.Contains("5342544A"))
					{
						var intro = System.Text.Encoding.Default.GetString(array);
						string b = intro.Substring(7, 12);
						Console.WriteLine(b);
						info_mac_str=b;
						File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", info_mac_str + "robinfo_mac_str...\n");
					}
					// Each recognised button pattern is replaced by a fixed command string. None
					// of the replacements contains any of these patterns, so only the first match
					// in this order takes effect.
					if (cmd_hexstring.Contains("00EFAA07"))
					{
						cmd_hexstring = "0A67FF18BC3100040101C045028A0FA5";
					}
					if (cmd_hexstring.Contains("00EFAA08"))
					{
						cmd_hexstring = "0A67FF18BC3200040101C045028A0FA5";
					}
					if (cmd_hexstring.Contains("00EFAA05"))
					{
						cmd_hexstring = "0A67FF18BC2100040101C045028A0FA5";
					}
					if (cmd_hexstring.Contains("00EFAA06"))
					{
						cmd_hexstring = "0A67FF18BC2200040101C045028A0FA5";
					}
					if (cmd_hexstring.Contains("00EFAA0A"))
					{
						cmd_hexstring = "0A67FF18BC4200040101C045028A0FA5";
					}
					if (cmd_hexstring.Contains("00EFAA03"))
					{
						cmd_hexstring = "0A67FF18BC2500040101C045028A0FA5";
					}
					if (cmd_hexstring.Contains("00EFAA04"))
					{
						cmd_hexstring = "0A67FF18BC2600040101C045028A0FA5";
					}
					if (cmd_hexstring.Contains("00EFAA09"))
					{
						cmd_hexstring = "0A67FF18BC4300040101C045028A0FA5";
					}
					if (cmd_hexstring.Contains("00EFAA01"))
					{
						cmd_hexstring = "0A67FF18BC2700040101C045028A0FA5";
					}
					if (cmd_hexstring.Contains("00EFAA02"))
					{
						cmd_hexstring = "0A67FF18BC2800040101C045028A0FA5";
					}
				}


					if (type_mouse == 3)
				{
					if (text.Contains("B52D"))
					{
						// Builds info_mac_str from hex characters 4 to 9 of the report. It takes
						// the pairs at slice positions 4 and 2 and then the single character at
						// position 0, in reverse order. Example: slice "A1B2C3" gives "42" + "C3"
						// + "B2" + "A" + "00000" = "42C3B2A00000".
						string mac_hex = text.Substring(4, 6);
						string before_1 = mac_hex.Substring(0, 1);
						string before_2 = mac_hex.Substring(2, 2);
						string before_3 = mac_hex.Substring(4, 2);
						info_mac_str = "42" + before_3 + before_2 + before_1 + "00000";
						File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", info_mac_str + "hexstring12...\n");
					}
					// Offsets count from the start of the hex string, not from where the match was
					// found: gunstr_by is hex characters 6 to 13 and randomstr_by characters 6 to
					// 9.
					if (cmd_hexstring.Contains("B52C00"))
					{
						gunstr_by = cmd_hexstring.Substring(6, 8);
					}
					if (cmd_hexstring.Contains("B52C01"))
					{
						randomstr_by = cmd_hexstring.Substring(6, 4);
						File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", info_mac_str + "info_mac_str...\n");
					}
					// These reports, and B5200057 below, all map to the same fixed command, whose
					// code at characters 10 and 11 is "42".
					if (cmd_hexstring.Contains("B5200443") || cmd_hexstring.Contains("B5208443")|| cmd_hexstring.Contains("B52080"))
					{
						cmd_hexstring = "0A67FF18BC4200040101C045028A0FA5";
					}

					File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", cmd_hexstring + "B5200057...\n");
					if (cmd_hexstring.Contains("B5200057"))
					{
						File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", cmd_hexstring + "cB5200057...\n");
						cmd_hexstring = "0A67FF18BC4200040101C045028A0FA5";
					}
				}
				if (type_mouse == 2)
				{
					// Reports carrying the 05FFF1FEC03021 marker are the audio stream handled
					// further down, and they are kept out of the log.
					if (!text.Contains("05FFF1FEC03021"))
					{
						File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", text + "hexstring12...\n");
					}
					// With hs_type set, the payload starts at report byte 2 and arrives in 19-byte
					// pieces. Hex 7B and 7D are the codes for '{' and '}'. A report with both
					// holds a whole JSON text, one with only 7B starts a text in json_buf, and one
					// with only 7D ends it. Any other report is either a middle piece or, when
					// nothing is pending, an SDK packet.
					if (hs_type && !text.Contains("05120A270056") )
					{
						if (text.Contains("05127B")&& text.Contains("7D"))
						{
							var intro = System.Text.Encoding.Default.GetString(array,2, num-2);
							Console.WriteLine(intro);
							File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", intro + "hexstring12...\n");
							lastindex_bt=0;

						}
						else
						if (text.Contains("05127B") && !text.Contains("7D"))
						{
							// json_buf holds 200 bytes; a piece that would overflow it discards
							// the partial text and starts again at offset 0.
							if (lastindex_bt + 19 > json_buf.Length)
							{
								lastindex_bt = 0;
							}
							Array.Copy(array, 2, json_buf, lastindex_bt, 19);
							lastindex_bt=lastindex_bt+19;
						}
						else
						if (!text.Contains("05127B") && text.Contains("7D") && lastindex_bt>0)
						{
							// Converts the hex position of 7D into a payload offset by halving it
							// to get the byte index and subtracting the 2 header bytes. Example:
							// '}' at report byte 9 is hex index 18, which gives 7, so 8 bytes
							// including the brace are appended.
							int last_index=(text.IndexOf("7D")/2)-2;
							if (last_index >= 0 && lastindex_bt + last_index + 1 <= json_buf.Length)
							{
								Array.Copy(array, 2, json_buf, lastindex_bt, last_index+1);
								lastindex_bt = lastindex_bt + last_index+1;
								var intro = System.Text.Encoding.Default.GetString(json_buf, 0, lastindex_bt);
								Console.WriteLine(intro);
								File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", intro + "hexstring12...\n");
							}
							// The pending text is dropped here whether or not the tail fit.
							lastindex_bt=0;
						}
						else
						if (lastindex_bt>0)
						{
							if (lastindex_bt + 19 > json_buf.Length)
							{
								lastindex_bt = 0;
							}
							else
							{
								Array.Copy(array, 2, json_buf, lastindex_bt, 19);
								Console.WriteLine(Encoding.Default.GetString(array, 2, num - 2));
								lastindex_bt=lastindex_bt+19;
							}
						}
						else
						if(lastindex_bt==0)
						{
							// The SDK packet ends before the first 0000 in the hex string.
							// Example: 0000 at hex index 20 gives (21 / 2) - 2 = 8 payload bytes.
							// When there is no 0000, IndexOf gives -1, last_index becomes -2, and
							// any saved partial packet is discarded.
							int last_index=(text.IndexOf("0000")+1)/2-2;
							if(last_index<1)
							{
								Console.WriteLine(text);
							}
							if (last_index<0)
							{
								lastindex=0;
							}
							else if (last_index<18)
							{
								// Fewer than 18 bytes means the packet ends in this report, so any
								// bytes saved in sdk_buf are joined in front before the whole
								// packet is forwarded. With 18 or more the piece is saved while
								// sdk_buf has room; otherwise the partial packet is dropped.
								Byte[] array_data = new Byte[last_index+lastindex];
								if (lastindex == 0)
								{
									Array.Copy(array, 2, array_data, 0, last_index);
								}
								else
								{
									Array.Copy(sdk_buf, 0, array_data, 0, lastindex);
									Array.Copy(array, 2, array_data, lastindex, last_index);
								}
								if(last_index==7 && lastindex!=38)
								{
									Console.WriteLine(text);
								}
								Console.WriteLine("index_end:" +array_data.Length);
								File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", array_data.Length + "stb_app_recv_data_from_device...\n");
								stb_app_recv_data_from_device(array_data,(uint)array_data.Length);
								lastindex=0;
							}
							else if (lastindex + last_index <= sdk_buf.Length)
                            {
								Console.WriteLine("save_index_end:" + last_index);
								Array.Copy(array, 2, sdk_buf, lastindex, last_index);
								lastindex=lastindex+last_index;
							}
							else
							{
								lastindex=0;
							}
						}
					}
					// Info report: the MAC is hex characters 34 to 45, which are report bytes 17
					// to 22. The brand is bytes 9 and 10 with '0' characters removed when byte 11
					// is zero, and bytes 9 to 12 otherwise.
					if (text.Contains("05FFF1FEC02210"))
					{
						File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "mac123213...\n");
						string mac_hex = text.Substring(34, 12);
						if(array[11]==0)
						{
							info_brand_str=Encoding.Default.GetString(array, 9, 2).Replace("0","");
						}
						else
						{
							info_brand_str = Encoding.Default.GetString(array, 9, 4);
						}
						File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", info_brand_str + "macqq12321312...\n");
						info_mac_str = mac_hex;
					}
					if (text.Contains("05FFF1FEC026"))
                    {
						// Byte 7 counts the CPI steps, and each following byte is one step in
						// hundreds. Example: count 2 with values 8 and 16 gives "800,1600,". Bytes
						// 8 onward must stay inside the 32-byte report_head.
						int count_cpilist=report_head[7];
						if(count_cpilist>0)
						{
							info_cpilist_str="";
							for(int i_1=0;i_1<count_cpilist;i_1++)
                            {
								info_cpilist_str=info_cpilist_str+(report_head[8+i_1]*100).ToString()+",";
							}
							File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", info_cpilist_str + "info_cpilist_str...\n");
						}
					}
					if (cmd_hexstring.Contains("05FFF1FEC09C06"))
                    {
						File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "temp_dpi123213...\n");
						string dpi_hex = cmd_hexstring.Substring(14, 4);
						// Status report: the version is printed as byte 8, then byte 7; byte 12 is
						// the battery; byte 9 picks one of four CPI values, and other values leave
						// info_cpi_str unchanged. Example: bytes 7, 8, 9 = 3, 1, 2 gives "v1.3"
						// and "1200".
						int version_main=report_head[7];
						int version_small=report_head[8];
						info_version_str = "v" + version_small.ToString() + "." + version_main.ToString();
						int cpi_now=report_head[9];
						int battery_now=report_head[12];
						info_bat_str=battery_now.ToString();
						if (cpi_now >= 1 && cpi_now <= 4)
						{
							info_cpi_str = new string[] { "800", "1200", "1800", "2400" }[cpi_now - 1];
						}
						File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", info_cpi_str + "temp_dpi...\n");
					}
					// A long status pattern and a short 03Fx code select the same command. The
					// replacement matches none of the later patterns, so the first hit in this
					// order wins.
					if (cmd_hexstring.Contains("05FFF1FEC09F0101EF") || cmd_hexstring.Contains("03F9"))
					{
						cmd_hexstring = "0A67FF18BC3100040101C045028A0FA5";
					}
					if (cmd_hexstring.Contains("05FFF1FEC09F0102EF") || cmd_hexstring.Contains("03FA"))
					{
						cmd_hexstring = "0A67FF18BC3200040101C045028A0FA5";
					}
					if (cmd_hexstring.Contains("05FFF1FEC09F0109EF") || cmd_hexstring.Contains("03F1"))
					{
						cmd_hexstring = "0A67FF18BC2100040101C045028A0FA5";
					}
					if (cmd_hexstring.Contains("05FFF1FEC09F0110EF") || cmd_hexstring.Contains("03F2"))
					{
						cmd_hexstring = "0A67FF18BC2200040101C045028A0FA5";
					}
					if (cmd_hexstring.Contains("05FFF1FEC09F0103EF") || cmd_hexstring.Contains("03F6"))
					{
						cmd_hexstring = "0A67FF18BC4200040101C045028A0FA5";
					}
					if (cmd_hexstring.Contains("05FFF1FEC09F0111EF") || cmd_hexstring.Contains("03F7"))
					{
						cmd_hexstring = "0A67FF18BC2500040101C045028A0FA5";
					}
					if (cmd_hexstring.Contains("05FFF1FEC09F0112EF") || cmd_hexstring.Contains("03F8"))
					{
						cmd_hexstring = "0A67FF18BC2600040101C045028A0FA5";
					}
					if (cmd_hexstring.Contains("05FFF1FEC09F0106EF"))
					{
						cmd_hexstring = "0A67FF18BC4300040101C045028A0FA5";
					}
					if (cmd_hexstring.Contains("05FFF1FEC09F0113EF"))
					{
						cmd_hexstring = "0A67FF18BC2700040101C045028A0FA5";
					}
					if (cmd_hexstring.Contains("05FFF1FEC09F0114EF"))
					{
						cmd_hexstring = "0A67FF18BC2800040101C045028A0FA5";
					}
					if (cmd_hexstring.Contains("05FFF1FEC09F0104EF"))
					{
						cmd_hexstring = "0A67FF18BC3500040101C045028A0FA5";
					}
					if (cmd_hexstring.Contains("05FFF1FEC09F0105EF"))
					{
						cmd_hexstring = "0A67FF18BC3600040101C045028A0FA5";
					}
					if (cmd_hexstring.Contains("05FFF1FEC09F0107EF"))
					{
						cmd_hexstring = "0A67FF18BC3700040101C045028A0FA5";
					}
					if (cmd_hexstring.Contains("05FFF1FEC09F0108EF"))
					{
						cmd_hexstring = "0A67FF18BC3800040101C045028A0FA5";
					}
				}
				// cmd_body is everything after the first 10 hex characters (5 bytes). Both text
				// (64 characters) and the fixed commands (32) are longer than that, so this
				// Substring always has input to work on.
				string cmd_body = cmd_hexstring.Substring(10, cmd_hexstring.Length - 10);
               
				if (type_mouse == 1)
				{
					string report_hex = BitConverter.ToString(array).Replace("-", "");
					File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", report_hex + "hexstring1201...\n");
					// A report with 0xFF in byte 2 and 0xBC in byte 4 that also contains
					// info_mac_str is a command. It is rebuilt on the fixed prefix and dispatched
					// on a new thread; every other type 1 report is treated as one SBC audio
					// frame.
					if (array[2] == 255 && array[4] == 188 && text.Contains(info_mac_str))
					{
						File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", text + "hexstring1202...\n");
						cmd_hexstring = "0A67FF18BC" + cmd_body;
						if (m_back_cmdget != null)
						{
							Thread thread = new Thread(sendcmdth);
							thread.Start(cmd_hexstring);
						}
					}
					else
					{
						File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", text + "hexstring1203...\n");
						// Audio is decoded only while needmic is false. The 32-byte frame from
						// byte 1 becomes 256 PCM bytes stored at slot lastindex_adpcm. After the
						// fourth frame the 1024-byte batch is base64-encoded into data_pcm_base64.
						if (!needmic)
						{
							Array.Copy(array, 1, sbc_frame, 0, 32);
							Sbc_decoder(sbc_frame, ref sbc_pcm[0]);
							Array.Copy(sbc_pcm, 0, sbc_batch, lastindex_adpcm * 256, 256);
							lastindex_adpcm++;

							if (lastindex_adpcm == 4)
							{
								lastindex_adpcm = 0;
								data_pcm_base64 = Convert.ToBase64String(sbc_batch);
								rec_work=true;
								// While data_deal is set, no second senddatapcm thread starts; the
								// stop codes further down clear it.
								if (m_back_dataget != null && !data_deal)
								{
									data_deal = true;
									Thread thread = new Thread(senddatapcm);
									thread.Start();

								}

							}
						}
					}
				}
				else if (text.Contains("05FFF1FEC03021"))
                {
					// ADPCM frames carry their sequence number in byte 7 and must arrive as 0, 1,
					// 2, 3, or the count resets and a partial group is never decoded. Four 32-byte
					// frames taken from byte 8 decode to 496 PCM bytes. After ten such blocks, the
					// 4960 bytes are appended to test1231.pcm and published as base64.
					int frame_index=array[7];
					if (frame_index==lastindex_adpcm)
					{
						Array.Copy(array, 8, adpcm_frames, lastindex_adpcm*32, 32);
						lastindex_adpcm++;
						if (lastindex_adpcm == 4)
						{
							adpcm_decoder(adpcm_frames, ref adpcm_pcm[0]);
							lastindex_adpcm = 0;
							Array.Copy(adpcm_pcm, 0, adpcm_batch, count_send_data*496, 496);
							
							count_send_data ++;

							if (count_send_data == 10)
							{
								count_send_data = 0;
                           
								using (FileStream fileStream = new FileStream(Application.UserAppDataPath + "\\test1231.pcm", FileMode.Append))
								{
									fileStream.Write(adpcm_batch, 0, adpcm_batch.Length);
								}
								data_pcm_base64 = Convert.ToBase64String(adpcm_batch);
								rec_work=true;
								if (m_back_dataget != null && !data_deal)
								{
									data_deal = true;

									Thread thread = new Thread(senddatapcm);
									thread.Start();

								}
							}
						}
					}
					else
                    {
						File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt",
	frame_index + "index_adpcm" + lastindex_adpcm + "hexstring12...\n");
						lastindex_adpcm=0;
					}
                }
				else
				{
					// Any other report that already carries the command prefix, including the
					// fixed strings set above, is dispatched unchanged.
					if (cmd_hexstring.Contains("0A67FF18BC"))
					{
						cmd_hexstring.Substring(10, 2);
						if (m_back_cmdget != null)
						{
							Thread thread2 = new Thread(sendcmdth);
							thread2.Start(cmd_hexstring);
						}
					}
				}
                int v1 = array[5];
                // cmd_code is hex characters 10 and 11, the first byte after the prefix; for
                // "0A67FF18BC3100..." it is "31". With needmic set, codes 27, 21, 25 and 31 start
                // waveSource, and 28, 22, 26 and 32 clear data_deal and stop it.
                string cmd_code = cmd_hexstring.Substring(10, 2);
				if (needmic)
				{
					Console.WriteLine(v1 + "接收到数据……" + num);
					if (cmd_code == "27" || cmd_code == "21" || cmd_code== "25" || cmd_code== "31")
					{
						try
                        {
							if (waveSource != null)
							{
								waveSource.StartRecording();
							}
						}
						catch
                        {
							File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "error startrec...\n");
							Console.WriteLine("StartRecording……");
						}
						
					}
                    if (cmd_code == "28" || cmd_code == "22" || cmd_code == "26" || cmd_code == "32")
                    {
						data_deal = false;
						try
						{
							if (waveSource != null)
							{
								waveSource.StopRecording();
							}
						}
						catch
						{
							File.AppendAllText(Application.UserAppDataPath + "\\logdebug.txt", "error stoprec...\n");
							Console.WriteLine("StopRecording……");
						}

					}
				}
			}
			// Reached after a read returns 0. Clearing myHidDevice makes later sends return false
			// and reads return 0 until a device scan assigns a handle again.
			bRunning = false;
			myHidDevice = null;
		}
		/// <summary>
		/// Accepts the key only if every character code lies between 48 and 300; an empty key
		/// passes because the loop never runs. On success deviceSecret_str is replaced by a copy of
		/// the key, so a call also updates the stored secret.
		/// </summary>
		public bool check_secret(string secretkey)
        {
			char[] arrChar = secretkey.ToCharArray();  //将字符串放到数组中

			for (int i = 0; i < secretkey.Length; i++)
			{
				int char_code = arrChar[i];
				Console.WriteLine(char_code);
				if (char_code > 300 || char_code < 48)
				{
					return false;
				}
			}
			deviceSecret_str = new string(arrChar);
			return true;
		}
		/// <summary>
		/// Produces codeCount random decimal digits, and a count of 0 returns an empty string. rep
		/// grows on every call, so two calls within one tick still get different seeds. 48 + n % 10
		/// maps each draw onto the characters '0' to '9'.
		/// </summary>
		private string GenerateCheckCodeNum(int codeCount)
		{
			string str = string.Empty;
			long num = DateTime.Now.Ticks + rep;
			rep++;
			// The seed is the low 32 bits of num ORed with num shifted right by rep. A long shift
			// uses only the low 6 bits of its count, so a rep of 64 shifts by 0.
			Random random = new Random((int)((ulong)num & 0xFFFFFFFFu) | (int)(num >> rep));
			for (int i = 0; i < codeCount; i++)
			{
				int num2 = random.Next();
				str += ((char)(48 + num2 % 10)).ToString();
			}
			return str;
		}
		/// <summary>
		/// Keys HMAC-SHA1 with the UTF-8 bytes of encryptKey over the UTF-8 bytes of encryptText
		/// and returns the 20-byte digest as 28 base64 characters.
		/// </summary>
		public static string ToHMACSHA1_base64(string encryptText, string encryptKey)
		{
			HMACSHA1 hMACSHA = new HMACSHA1();
			hMACSHA.Key = Encoding.UTF8.GetBytes(encryptKey);
			byte[] bytes = Encoding.UTF8.GetBytes(encryptText);
			byte[] inArray = hMACSHA.ComputeHash(bytes);
			string text = Convert.ToBase64String(inArray);
			Console.WriteLine(text);
			return text;
		}
		/// <summary>
		/// Percent-encodes every UTF-8 byte in lowercase hex, letters and digits included. Example:
		/// "a b" becomes "%61%20%62" and "é" becomes "%c3%a9".
		/// </summary>
		public static string UrlEncode(string str)
		{
			StringBuilder stringBuilder = new StringBuilder();
			byte[] bytes = Encoding.UTF8.GetBytes(str);
			for (int i = 0; i < bytes.Length; i++)
			{
				stringBuilder.Append("%" + bytes[i].ToString("x2"));
			}
			return stringBuilder.ToString();
		}
	}
}
