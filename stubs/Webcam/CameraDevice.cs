// Stand-in for a webcam capture library: no package served here captures a webcam on Windows. It lists one camera
// and delivers plain frames of a fixed size (a colour gradient that drifts with time), so the webcam source and the
// webcam overlay run.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace CameraCapture
{
    public sealed class CameraDevice
    {
        private CameraDevice(string Name, int Width, int Height)
        {
            this.Name = Name;
            this.Width = Width;
            this.Height = Height;
        }

        public string Name { get; }

        public int Width { get; }

        public int Height { get; }

        public static IReadOnlyList<CameraDevice> GetDevices() => new[] { new CameraDevice("Stand-in camera", 640, 480) };

        public CameraStream Open() => new CameraStream(Width, Height);
    }

    /// <summary>An open camera: ReadFrame fills a buffer with the current frame as 32-bit BGRA, top row first.</summary>
    public sealed class CameraStream : IDisposable
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        internal CameraStream(int Width, int Height)
        {
            this.Width = Width;
            this.Height = Height;
        }

        public int Width { get; }

        public int Height { get; }

        public void ReadFrame(byte[] Buffer)
        {
            if (Buffer.Length < Width * Height * 4)
                throw new ArgumentException("The buffer is smaller than a frame.", nameof(Buffer));
            var shift = (int)(_clock.ElapsedMilliseconds / 20);
            for (int y = 0, i = 0; y < Height; y++)
                for (var x = 0; x < Width; x++, i += 4)
                {
                    Buffer[i] = (byte)(255 * y / Height);
                    Buffer[i + 1] = (byte)((x + shift) % 256);
                    Buffer[i + 2] = (byte)(255 - 255 * x / Width);
                    Buffer[i + 3] = 255;
                }
        }

        public void Dispose() => _clock.Stop();
    }
}
