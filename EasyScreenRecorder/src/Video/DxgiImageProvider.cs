using System;
using System.Drawing;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace EasyScreenRecorder.Video
{
    public static class ScreenCapture
    {
        /// <summary>GDI capture of Area when WindowsSettings.UseGdi is set, else desktop duplication.</summary>
        public static IImageProvider Create(Func<Rectangle> Area, bool IncludeCursor) =>
            ServiceProvider.Get<Settings>().WindowsSettings.UseGdi ? new GdiImageProvider(Area, IncludeCursor) : new DxgiImageProvider(Area, IncludeCursor);
    }

    /// <summary>
    /// Desktop duplication (DXGI) capture: the output that holds the area is duplicated and the area's pixels are copied
    /// from its desktop image; the pointer and the rest are as in GDI capture. An area on no single output is taken by GDI;
    /// once duplication fails (no device, access lost), GDI takes the rest of the recording.
    /// </summary>
    public class DxgiImageProvider : GdiImageProvider
    {
        private ID3D11Device _device;
        private ID3D11DeviceContext _context;
        private IDXGIOutputDuplication _duplication;
        private ID3D11Texture2D _desktop;
        private Rectangle _output;
        private Rectangle _notOnOneOutput;
        private bool _hasFrame;
        private bool _failed;

        public DxgiImageProvider(Func<Rectangle> Area, bool IncludeCursor) : base(Area, IncludeCursor)
        {
        }

        protected override unsafe bool CopyScreen(Point Origin, IntPtr Bits)
        {
            var area = new Rectangle(Origin, new Size(Width, Height));
            if (_failed || area == _notOnOneOutput)
                return false;
            try
            {
                if (_duplication == null || !_output.Contains(area))
                {
                    Close();
                    if (!Open(area))
                    {
                        _notOnOneOutput = area;
                        return false;
                    }
                }
                // A new desktop image only comes when the screen changed; the last one is kept in _desktop.
                var result = _duplication.AcquireNextFrame(_hasFrame ? 0u : 500u, out _, out var resource);
                if (result.Success)
                {
                    using (resource)
                    using (var texture = resource.QueryInterface<ID3D11Texture2D>())
                    {
                        if (texture.Description.Format != Format.B8G8R8A8_UNorm)
                            throw new NotSupportedException("Desktop format " + texture.Description.Format);
                        _context.CopyResource(_desktop, texture);
                    }
                    _duplication.ReleaseFrame();
                    _hasFrame = true;
                }
                else if (result.Code != Vortice.DXGI.ResultCode.WaitTimeout.Code)
                    result.CheckError();
                if (!_hasFrame)
                    return false;

                var map = _context.Map(_desktop, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
                try
                {
                    for (var y = 0; y < Height; y++)
                        System.Buffer.MemoryCopy((byte*)map.DataPointer + (area.Y - _output.Y + y) * map.RowPitch + (area.X - _output.X) * 4,
                            (byte*)Bits + y * Width * 4, Width * 4, Width * 4);
                }
                finally
                {
                    _context.Unmap(_desktop, 0);
                }
                return true;
            }
            catch (Exception)
            {
                Close();
                _failed = true;
                return false;
            }
        }

        /// <summary>Duplicates the output that holds Area, if there is one (not rotated).</summary>
        private bool Open(Rectangle Area)
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++)
            {
                using (adapter)
                {
                    for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
                    {
                        using (output)
                        {
                            var description = output.Description;
                            var r = description.DesktopCoordinates;
                            var bounds = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
                            if (!description.AttachedToDesktop || !bounds.Contains(Area)
                                || (description.Rotation != ModeRotation.Identity && description.Rotation != ModeRotation.Unspecified))
                                continue;
                            D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.None, null, out _device, out _context).CheckError();
                            using (var output1 = output.QueryInterface<IDXGIOutput1>())
                                _duplication = output1.DuplicateOutput(_device);
                            _desktop = _device.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)bounds.Width, (uint)bounds.Height,
                                1, 1, BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
                            _output = bounds;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private void Close()
        {
            _desktop?.Dispose();
            _duplication?.Dispose();
            _context?.Dispose();
            _device?.Dispose();
            _desktop = null;
            _duplication = null;
            _context = null;
            _device = null;
            _hasFrame = false;
        }

        public override void Dispose()
        {
            Close();
            base.Dispose();
        }
    }
}
