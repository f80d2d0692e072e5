/*
 * Shows a media file in WPF by opening an FFmpegPlayer on a background thread and copying its
 * decoded frames into a WriteableBitmap displayed by an inner Image. Frames are pulled in a
 * CompositionTarget.Rendering handler, which is attached only while the control is loaded, a
 * player is open, and playback is running or activity happened within IdleMs. Wake stamps activity
 * and re-checks that condition, and OnRendering detaches itself once idle. A counter bumped by
 * every open and close lets a newer request invalidate an open still in progress. Volume and mute
 * live here so they carry over to each newly opened file.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EasyScreenRecorder.Player
{
    // WPF video surface; renders only while open and somewhat recently active.
    public class VideoView : Border
    {
        readonly Image _image;
        FFmpegPlayer _player;
        WriteableBitmap _bitmap;
        /// <summary>
        /// Bumped by every OpenAsync and Close; an open finishes only if the id it captured still
        /// matches.
        /// </summary>
        int _openId;
        /// <summary>
        /// Whether OnRendering is currently subscribed, so UpdateRendering adds or removes the
        /// handler only when the state changes.
        /// </summary>
        bool _rendering;
        const int IdleMs = 2000;
        /// <summary>
        /// Times are compared by subtracting TickCount values, which still gives the right gap when
        /// the counter wraps.
        /// </summary>
        int _lastActivity = Environment.TickCount;
        float _volume = 0.8f;
        bool _muted;

        public VideoView()
        {
            _image = new Image { Stretch = Stretch.Uniform, SnapsToDevicePixels = true };
            RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.LowQuality);
            Background = Brushes.Transparent;
            Child = _image;
            Loaded += delegate { Wake(); };
            // IsLoaded is false here, so the handler is detached.
            Unloaded += delegate { UpdateRendering(); };
        }

        public event EventHandler Ended;

        public bool IsOpen { get { return _player != null; } }
        public bool HasVideo { get { return _player != null && _player.HasVideo; } }
        public bool HasAudio { get { return _player != null && _player.HasAudio; } }
        public bool IsPlaying { get { return _player != null && _player.IsPlaying; } }
        public double Duration { get { return _player != null ? _player.Duration : 0; } }
        public double Position { get { return _player != null ? _player.Position : 0; } }
        public string VideoCodec { get { return _player != null ? _player.VideoCodec : null; } }
        public string AudioCodec { get { return _player != null ? _player.AudioCodec : null; } }
        public int SourceWidth { get { return _player != null ? _player.SourceWidth : 0; } }
        public int SourceHeight { get { return _player != null ? _player.SourceHeight : 0; } }

        // The new file opens with the remembered channel state.
        public float Volume
        {
            get { return _volume; }
            // Clamped to 0..1, e.g. 1.5 becomes 1 and -0.2 becomes 0.
            set { _volume = Math.Max(0f, Math.Min(1f, value)); if (_player != null) _player.Volume = _volume; }
        }
        public bool IsMuted
        {
            get { return _muted; }
            set { _muted = value; if (_player != null) _player.IsMuted = value; }
        }

        public async Task<string> OpenAsync(string FilePath)
        {
            Close();
            int Id = ++_openId;
            FFmpegPlayer P;
            try { P = await Task.Run(() => FFmpegPlayer.Open(FilePath)); }
            catch (Exception Ex) { return Id == _openId ? Ex.Message : null; }
            if (Id != _openId) { P.Dispose(); return null; }   // Another file or Close() was requested while this file was opening.
            P.Volume = _volume;
            P.IsMuted = _muted;
            P.Ended += OnPlayerEnded;
            _player = P;
            if (P.HasVideo)
            {
                // Sized to the player's output dimensions; Draw skips any frame that does not
                // match them.
                _bitmap = new WriteableBitmap(P.OutputWidth, P.OutputHeight, 96, 96, PixelFormats.Bgr32, null);
                _image.Source = _bitmap;
            }
            Wake();
            return null;
        }

        public void Close()
        {
            _openId++;   // Cancels any stale async open.
            var P = _player;
            _player = null;
            _bitmap = null;
            _image.Source = null;
            // _player is already null, so this detaches the render handler before the old player
            // is disposed.
            UpdateRendering();
            if (P != null)
            {
                P.Ended -= OnPlayerEnded;
                P.Dispose();
            }
        }

        void OnPlayerEnded()
        {
            var Handler = Ended;
            if (Handler != null) Handler(this, EventArgs.Empty);
        }

        public void Play() { if (_player != null) _player.Play(); Wake(); }
        public void Pause() { if (_player != null) _player.Pause(); Wake(); }
        /// <summary>
        /// With nothing open it returns without calling Wake.
        /// </summary>
        public void TogglePlay() { if (_player == null) return; if (_player.IsPlaying) _player.Pause(); else _player.Play(); Wake(); }
        public void Seek(double Seconds) { if (_player != null) _player.Seek(Seconds); Wake(); }

        // WPF rendering runs only while playback/seek needs it.
        void Wake()
        {
            _lastActivity = Environment.TickCount;
            UpdateRendering();
        }

        void UpdateRendering()
        {
            // Example: paused, last activity 1500 ms ago, so it renders; once 2000 ms pass it
            // stops.
            bool ShouldRender = _player != null && IsLoaded && (_player.IsPlaying || Environment.TickCount - _lastActivity < IdleMs);
            if (ShouldRender == _rendering) return;
            _rendering = ShouldRender;
            if (ShouldRender) CompositionTarget.Rendering += OnRendering;
            else CompositionTarget.Rendering -= OnRendering;
        }

        void OnRendering(object Sender, EventArgs E)
        {
            var P = _player;
            if (P == null) return;
            var Frame = P.AcquireFrame();
            if (Frame != null)
            {
                // The frame goes back to the player even if Draw throws.
                try { Draw(Frame); }
                finally { P.ReleaseFrame(Frame); }
            }
            // Runs on every tick, whether or not a frame was available.
            P.Update();
            // New frames or playback keep the handler alive; otherwise it detaches after IdleMs of
            // quiet.
            if (Frame != null || P.IsPlaying) _lastActivity = Environment.TickCount;
            else if (Environment.TickCount - _lastActivity >= IdleMs) UpdateRendering();
        }

        unsafe void Draw(VideoFrame Frame)
        {
            var B = _bitmap;
            if (B == null || B.PixelWidth != Frame.Width || B.PixelHeight != Frame.Height) return;
            B.Lock();
            try
            {
                byte* SrcBuf = (byte*)Frame.Data;
                byte* DstBuf = (byte*)B.BackBuffer;
                int DstStride = B.BackBufferStride;
                long RowBytes = Frame.Width * 4L;
                // With equal strides the whole image is one bulk copy; otherwise each row copies
                // Width*4 bytes (e.g. 5464 for width 1366) into a destination row whose stride may
                // differ.
                if (DstStride == Frame.Stride) Buffer.MemoryCopy(SrcBuf, DstBuf, (long)DstStride * Frame.Height, (long)Frame.Stride * Frame.Height);
                else for (int Row = 0; Row < Frame.Height; Row++)
                    Buffer.MemoryCopy(SrcBuf + (long)Row * Frame.Stride, DstBuf + (long)Row * DstStride, DstStride, RowBytes);
                // Marks the full frame changed so WPF presents it after Unlock.
                B.AddDirtyRect(new System.Windows.Int32Rect(0, 0, Frame.Width, Frame.Height));
            }
            finally { B.Unlock(); }
        }
    }
}
