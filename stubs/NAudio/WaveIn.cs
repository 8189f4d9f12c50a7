// Stand-in for NAudio's WinMM recording classes (WaveIn, WaveInCapabilities, WaveInEvent), which
// need winmm.dll. Input devices are the "audio" entries of the hardware file (Standin.Hardware):
// { name, file }, file being raw 16-bit PCM (a path relative to the hardware file). Recording hands
// the file out in BufferMilliseconds buffers, in real time, until stopped or the file ends.
using System;
using System.IO;
using System.Threading;
using Standin;

namespace NAudio.Wave
{
    public static class WaveIn
    {
        public static int DeviceCount => Hardware.Entries("audio").Count;
        public static WaveInCapabilities GetCapabilities(int devNumber) =>
            new WaveInCapabilities { ProductName = (string)Hardware.Entries("audio")[devNumber]["name"] };
    }

    public struct WaveInCapabilities
    {
        public string ProductName { get; internal set; }
    }

    public class WaveInEvent : IDisposable
    {
        volatile bool recording;
        public int DeviceNumber { get; set; }
        public int BufferMilliseconds { get; set; } = 100;
        public WaveFormat WaveFormat { get; set; } = new WaveFormat(8000, 16, 1);
        public event EventHandler<WaveInEventArgs> DataAvailable;

        public void StartRecording()
        {
            if (recording) throw new InvalidOperationException("Already recording");
            string file = (string)Hardware.Entries("audio")[DeviceNumber]["file"];
            file = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Environment.GetEnvironmentVariable("STANDIN_HARDWARE"))), file);
            recording = true;
            new Thread(() =>
            {
                using (var pcm = File.OpenRead(file))
                {
                    var buffer = new byte[WaveFormat.AverageBytesPerSecond * BufferMilliseconds / 1000];
                    while (recording && pcm.Read(buffer, 0, buffer.Length) == buffer.Length)
                    {
                        Thread.Sleep(BufferMilliseconds);
                        DataAvailable?.Invoke(this, new WaveInEventArgs((byte[])buffer.Clone(), buffer.Length));
                    }
                }
                recording = false;
            }) { IsBackground = true }.Start();
        }

        public void StopRecording() { recording = false; }

        public void Dispose() => StopRecording();   // NAudio's Dispose stops a recording and closes the device
    }
}
