using System;
using System.Collections.Generic;
using System.Drawing;
using NAudio.Wave;

namespace EasyScreenRecorder.Video
{
    public interface IScreen
    {
        Rectangle Rectangle { get; }

        string DeviceName { get; }
    }

    public interface IWindow
    {
        IntPtr Handle { get; }

        bool IsAlive { get; }

        Rectangle Rectangle { get; }

        string Title { get; }
    }

    /// <summary>What a source provider records: a screen, a window, a region, a camera, or no video.</summary>
    public interface IVideoItem
    {
        string Name { get; }

        /// <summary>The frames of this item, or null when it records no video.</summary>
        IImageProvider GetImageProvider(bool IncludeCursor);
    }

    /// <summary>Delivers frames of a fixed size as 32-bit BGRA pixels, top row first.</summary>
    public interface IImageProvider : IDisposable
    {
        int Width { get; }

        int Height { get; }

        /// <summary>Fills Buffer (Width * Height * 4 bytes) with the current frame.</summary>
        void Capture(byte[] Buffer);

        /// <summary>The screen point of the last frame's top-left pixel; null when the frames aren't of the screen.</summary>
        Point? ScreenOrigin => null;
    }

    public interface IVideoSourceProvider
    {
        string Name { get; }

        string Description { get; }

        IVideoItem Source { get; }

        void OnSelect();
    }

    public interface IVideoWriterProvider
    {
        string Name { get; }

        /// <summary>
        /// Opens a writer of FileName for frames of Width x Height (0 x 0: sound only) at FrameRate,
        /// Quality 1..100, with one sound track of each of AudioFormats.
        /// </summary>
        IVideoFileWriter GetVideoFileWriter(string FileName, int Width, int Height, int FrameRate, int Quality, IReadOnlyList<WaveFormat> AudioFormats);
    }

    /// <summary>Writes one recording; Dispose finishes the file.</summary>
    public interface IVideoFileWriter : IDisposable
    {
        /// <summary>One frame of BGRA pixels, as IImageProvider delivers them.</summary>
        void WriteFrame(byte[] Buffer);

        void WriteAudio(int Track, byte[] Buffer, int Count);
    }
}
