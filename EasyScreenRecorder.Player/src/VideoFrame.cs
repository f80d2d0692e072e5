using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace EasyScreenRecorder.Player
{
    // One decoded BGRA video frame: top-down rows, Stride bytes apart (a multiple of 64). The
    // buffer carries extra padding past the last row.
    public sealed class VideoFrame : IDisposable
    {
        const int Padding = 256;

        public IntPtr Data { get; private set; }
        public int Stride { get; }
        public int Width { get; }
        public int Height { get; }
        public double Pts { get; internal set; }

        internal VideoFrame(int Width, int Height)
        {
            this.Width = Width;
            this.Height = Height;
            // Rounds the row size up to a multiple of 64; e.g. width 1000 gives 4000 bytes,
            // rounded to 4032.
            Stride = Width * 4 + 63 & ~63;
            // Extra bytes past the last row cover scaler writes that may run slightly beyond the
            // exact image size.
            Data = Marshal.AllocHGlobal(Stride * Height + Padding);
        }

        public void Dispose()
        {
            if (Data == IntPtr.Zero) return;
            Marshal.FreeHGlobal(Data);
            Data = IntPtr.Zero;
        }
    }

    // Fixed pool of frame buffers passed between the video thread (producer), the presentation
    // thread (consumer) and the renderer, which may hold a buffer until it releases it. Reset on
    // seek invalidates frames decoded before the change via serials.
    internal sealed class FrameQueue : IDisposable
    {
        readonly object _lock = new object();
        readonly Queue<VideoFrame> _ready = new Queue<VideoFrame>();
        readonly Stack<VideoFrame> _free = new Stack<VideoFrame>();
        readonly List<VideoFrame> _all = new List<VideoFrame>();
        /// <summary>
        /// Frames published with another serial return to the free stack instead of becoming ready.
        /// </summary>
        int _serial = 1;

        public FrameQueue(int Count, int Width, int Height)
        {
            for (int i = 0; i < Count; i++)
            {
                VideoFrame Frame = new VideoFrame(Width, Height);
                _all.Add(Frame);
                _free.Push(Frame);
            }
        }

        public bool HasReady { get { lock (_lock) return _ready.Count > 0; } }

        // Blocks until a buffer is available. Returns null when Cancelled becomes true.
        public VideoFrame Rent(Func<bool> Cancelled)
        {
            lock (_lock)
            {
                while (true)
                {
                    if (Cancelled()) return null;
                    if (_free.Count > 0) return _free.Pop();
                    // Times out every 20 ms so Cancelled is rechecked even without a pulse.
                    Monitor.Wait(_lock, 20);
                }
            }
        }

        public void Publish(VideoFrame Frame, int Serial)
        {
            lock (_lock)
            {
                if (Serial == _serial) _ready.Enqueue(Frame); else _free.Push(Frame);
                Monitor.PulseAll(_lock);
            }
        }

        // Returns the freshest buffer whose timestamp has arrived (older ones are dropped), or
        // null. The caller owns the returned buffer until Release.
        public VideoFrame Acquire(double Clock, bool Force)
        {
            lock (_lock)
            {
                if (_ready.Count == 0) return null;
                // Force skips the clock test and hands out the oldest ready frame.
                if (Force) return _ready.Dequeue();
                VideoFrame Latest = null;
                // 2 ms tolerance.
                while (_ready.Count > 0 && _ready.Peek().Pts <= Clock + 2e-3)
                {
                    if (Latest != null) _free.Push(Latest);
                    Latest = _ready.Dequeue();
                }
                // Dropped frames freed buffers, so a producer waiting in Rent is woken.
                if (Latest != null) Monitor.PulseAll(_lock);
                return Latest;
            }
        }

        public void Release(VideoFrame Frame)
        {
            lock (_lock)
            {
                _free.Push(Frame);
                Monitor.PulseAll(_lock);
            }
        }

        public void Reset(int Serial)
        {
            lock (_lock)
            {
                while (_ready.Count > 0) _free.Push(_ready.Dequeue());
                _serial = Serial;
                Monitor.PulseAll(_lock);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // Frees every buffer, including any still held by the renderer, so no frame may be
                // used after this.
                foreach (VideoFrame Frame in _all) Frame.Dispose();
                _all.Clear();
                _ready.Clear();
                _free.Clear();
            }
        }
    }
}
